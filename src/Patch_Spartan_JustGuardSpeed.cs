/*
 * Grants a timed stat bonus whenever GuardChainAction.OnTakeDamage reports a successful guard. The
 * prefix records in __state whether the hit landed inside the just-guard window. The postfix reads
 * the form tier from an ancestor's name and builds, once per tier, a StatBonus raising movement
 * speed, skill attack speed and physical attack damage by that tier's share. It adds that bonus to
 * the owner's ability manager. If building failed or the manager is null, it attaches the same
 * Values as timed values for Duration instead. The bonus icon is found once, by sprite name, by
 * borrowing from the owner's abilities, or by drawing a disc, and all per-tier state lives in
 * five-slot arrays indexed by tier.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Actions;
using static Characters.Stat;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
	/// <summary>
	/// SPTN-SPD：格挡成功后 12 秒，按形态 +30/50/70/100% 移速/技能释放速度/物理攻击力
	/// （GuardChainAction::OnTakeDamage 前钩 + 后钩）。
	/// </summary>
	/// <remarks>
	/// 每个形态构建一次带 HUD 图标的 <see cref="StatBonus"/> 并缓存，格挡成功时加到 owner.ability 上；
	/// 构建失败则退回 <c>owner.stat.AttachOrUpdateTimedValues</c>（12s）。
	/// </remarks>
	internal static class Patch_Spartan_JustGuardSpeed
	{
		// ---- 数据 --------------------------------------------------------

		/// <summary>持续时间。</summary>
		internal const float Duration = 12f;

		// ---- 日志形态 ----------------------------------------------------

		private const bool Verbose = false;

		// ---- 反射 + 缓存 -------------------------------------------------

		/// <summary>GuardChainAction._justGuardProportion。</summary>
		private static FieldInfo _fProp;
		/// <summary>GuardChainAction._justGuardRange（弹反时间窗）。</summary>
		private static FieldInfo _fRange;

		private static int _log;

		/// <summary>按名查找的 HUD 图标 Sprite 名。</summary>
		private const string IconName = "Spartan_Guard_4";

		/// <summary>首次需要时取得的图标（缓存）。</summary>
		private static Sprite _icon;
		/// <summary>
		/// Set before the first lookup, so a lookup that finds nothing or throws is not repeated on
		/// later guards.
		/// </summary>
		private static bool _iconTried;

		// ---- 安装 --------------------------------------------------------

		internal static void Install(Harmony h)
		{
			try
			{
				var tAct = typeof(GuardChainAction);
				// OnTakeDamage takes Damage by reference, hence MakeByRefType.
				var mTake = AccessTools.Method(tAct, "OnTakeDamage", new[] { typeof(Damage).MakeByRefType() });
				var mPre = AccessTools.Method(typeof(Patch_Spartan_JustGuardSpeed), nameof(Prefix),
					new[] { tAct, typeof(byte).MakeByRefType() });
				var mPost = AccessTools.Method(typeof(Patch_Spartan_JustGuardSpeed), nameof(Postfix),
					new[] { tAct, typeof(bool), typeof(byte) });
				_fProp = AccessTools.Field(tAct, "_justGuardProportion");
				_fRange = AccessTools.Field(tAct, "_justGuardRange");

				if (mTake == null || mPre == null || mPost == null || _fProp == null || _fRange == null)
				{
					D.Err($"[SPTN-SPD] 缺件 —— 完美格挡加速未装（take={mTake != null}, pre={mPre != null}, " +
						  $"post={mPost != null}, prop={_fProp != null}, range={_fRange != null}）");
					return;
				}

				// Both hooks go on the same method, so Harmony hands the prefix's __state to the
				// postfix.
				h.Patch(mTake, prefix: new HarmonyMethod(mPre), postfix: new HarmonyMethod(mPost));
				D.Line("[SPTN-SPD][PATCHED] GuardChainAction::OnTakeDamage（格挡后 12s：移速/技能释放/物理攻击力 " +
					   "+30/50/70/100%，普通/完美都算，每次都重新计时）");
			}
			catch (Exception t)
			{
				D.Err("[SPTN-SPD] Install 异常: " + t);
			}
		}

		// ---- 构建实例与能力（失败则退回 timed values）---------------------

		/// <summary>按形态构建持续时间加成能力；成功还会构建图标；失败则翻 _failed（永久退回 AttachOrUpdateTimedValues）。</summary>
		private static void EnsureAbility(int tier, Characters.Character owner)
		{
			// Only tiers 1 to 4 are handled; anything else returns without building.
			if (tier < 1 || tier >= _abilities.Length) return;
			// Each tier is built at most once, and a tier marked failed is never retried.
			if (_abilities[tier] != null || _failed[tier]) return;

			try
			{
				// For example, tier 2 reads 0.50, which the log shows as +50%.
				var amount = BonusByTier[tier];

				var assembly = new Values(
					new Value(Category.PercentPoint, Kind.MovementSpeed, amount),
					new Value(Category.PercentPoint, Kind.SkillAttackSpeed, amount),
					new Value(Category.PercentPoint, Kind.PhysicalAttackDamage, amount));
				// This is stored before StatBonus is constructed, so if construction throws,
				// Postfix still has the Values for the timed fallback.
				_legacy[tier] = assembly;
				var ab = new StatBonus(assembly);
				ab.duration = Duration;
				// The icon may be null; the bonus is still built, just without a HUD icon.
				ab.defaultIcon = EnsureIcon(owner);
				_abilities[tier] = ab;
				D.Line($"[SPTN-SPD] 已构建第 {tier} 形态 {Duration:0} 秒 StatBonus" +
					   $"（移速/技能释放/物理攻击力 +{amount * 100:0}%）" +
					   $"{(ab.defaultIcon == null ? "，⚠ 无图标（HUD 不显示）" : "，带 HUD 图标")}");
			}
			catch (Exception t)
			{
				// From here on, Postfix uses AttachOrUpdateTimedValues for this tier.
				_failed[tier] = true;
				D.Err($"[SPTN-SPD] 构建第 {tier} 形态能力失败 → 退化到 timed values：" + t);
			}
		}

		// ---- 图标（HUD）-------------------------------------------------

		/// <summary>
		/// 给 StatBonus 挂一张 HUD 图标，只试一次并缓存：
		///     1. 按名找「Spartan_Guard_4」；
		///     2. 兜底一：从 owner 身上的能力里打分借一张原版图标；
		///     3. 兜底二：自绘圆点。
		/// </summary>
		private static Sprite EnsureIcon(Characters.Character owner)
		{
			// Returns the cached result, possibly null, once a sprite exists or a lookup has been
			// tried.
			if (_icon != null || _iconTried) return _icon;
			_iconTried = true;

			try
			{
				var named = FindSpriteByName(IconName);
				if (named != null)
				{
					_icon = named;
					D.Line($"[SPTN-SPD] HUD 图标 = 「{named.name}」（{named.rect.width}×{named.rect.height}），按名取（半神替换格挡那张，带底板），不上色");
					return _icon;
				}

				D.Warn($"[SPTN-SPD] 按名没找到「{IconName}」→ 退回打分借图");
				var picked = FindSourceIcon(owner);
				if (picked != null)
				{
					_icon = picked;
					D.Line($"[SPTN-SPD] HUD 图标 = 原版「{picked.name}」（{picked.rect.width}×{picked.rect.height}），不上色");
					return _icon;
				}

				// This is the last fallback, reached only when neither lookup returned a sprite.
				_icon = SolidIcon();
				D.Warn($"[SPTN-SPD] 没借到原版图标 → 用自绘圆点代替（{_icon != null}）");
			}
			catch (Exception t)
			{
				D.Err("[SPTN-SPD] 图标准备异常: " + t);
			}

			return _icon;
		}

		/// <summary>
		/// 枚举已加载的 Sprite，名字前缀是 "Spartan" 的前 12 个写进日志；名字完全等于 <paramref name="want"/> 的里面
		/// 优先小尺寸（≤128×128），同档取面积大的，打平保留先见到的。
		/// </summary>
		private static Sprite FindSpriteByName(string want)
		{
			UnityEngine.Object[] all = null;
			try { all = Resources.FindObjectsOfTypeAll(typeof(Sprite)); }
			catch (Exception t) { D.Warn("[SPTN-SPD] 枚举 Sprite 失败：" + t.Message); return null; }
			if (all == null || all.Length == 0) return null;

			Sprite best = null;
			var bestArea = 0f;
			var bestSmall = false;
			var logged = 0;
			for (var i = 0; i < all.Length; i++)
			{
				if (!(all[i] is Sprite s) || s == null) continue;
				var n = s.name;
				// This requires the name to start with "Spartan", compared ordinally.
				if (string.IsNullOrEmpty(n) || n.IndexOf("Spartan", StringComparison.Ordinal) != 0) continue;
				// Logs the first 12 Spartan-prefixed sprites, whether or not they match want.
				if (logged < 12) { logged++; D.Line($"[SPTN-SPD] 候选 sprite：{n}（{s.rect.width}×{s.rect.height}）"); }
				if (!string.Equals(n, want, StringComparison.Ordinal)) continue;
				var w = s.rect.width; var h = s.rect.height; var area = w * h;
				var small = w <= 128f && h <= 128f;
				// A small sprite beats any large one. For example, a 256×256 seen first is
				// replaced by a later 64×64. Between two small sprites, 128×128 beats 64×64, and
				// on equal area the earlier one stays.
				if (best == null || (small && !bestSmall) || (small == bestSmall && area > bestArea))
				{ bestArea = area; best = s; bestSmall = small; }
			}
			return best;
		}

		/// <summary>
		/// 在 <paramref name="owner"/> 身上找一张带图标的能力图标借用。
		///
		/// 打分（越高越好）：
		///   1. 有图标 1；
		///   2. 时长等于 12 +2；
		///   3. （AbilityComponent 兜底里）物体名含 "Swap" +2。
		/// </summary>
		private static Sprite FindSourceIcon(Characters.Character owner)
		{
			if (owner == null) return null;
			// bestScore starts at 0, so any icon, which scores at least 1, is taken.
			Sprite best = null; var bestScore = 0;

			var manager = owner.ability;
			if (manager != null)
				for (var i = 0; i < manager.Count; i++)
				{
					IAbilityInstance inst;
					try { inst = manager[i]; } catch { continue; }
					if (inst == null) continue;
					Sprite icon = null;
					try { icon = inst.icon; } catch { }
					if (icon == null) continue;
					var dur = 0f;
					try { var ab = inst.ability; if (ab != null) dur = ab.duration; } catch { }
					// The score is 1, or 3 when the duration is within 0.01 of 12. Since 3 is the
					// highest this pass can give, it returns at once.
					var sc = 1 + ((Mathf.Abs(dur - Duration) < 0.01f) ? 2 : 0);
					if (sc > bestScore) { bestScore = sc; best = icon; }
					if (bestScore >= 3) return best;
				}

			// 兜底：AbilityComponent 列表里挑一个 Ability（取不到 Ability 的实例就跳过，继续挑下一个）
			var all = owner.GetComponentsInChildren<AbilityComponent>(true);
			if (all != null)
				for (var i = 0; i < all.Length; i++)
				{
					var c = all[i];
					if (c == null) continue;
					IAbility ia = null;
					try { ia = c.ability; } catch { }
					// Only concrete Ability instances that have a defaultIcon count.
					if (!(ia is Ability ab) || ab.defaultIcon == null) continue;
					var sc = 1;
					if (Mathf.Abs(ab.duration - Duration) < 0.01f) sc += 2;
					var nm = c.gameObject != null ? c.gameObject.name : string.Empty;
					// An ability lasting 12 seconds on an object whose name contains "Swap" scores
					// 5 and is returned immediately.
					if (nm.IndexOf("Swap", StringComparison.OrdinalIgnoreCase) >= 0) sc += 2;
					if (sc > bestScore) { bestScore = sc; best = ab.defaultIcon; }
					if (bestScore >= 5) return best;
				}

			return best;
		}

		/// <summary>自绘一个 48×48 的图标：暖金色圆盘，边缘透明度渐变。</summary>
		private static Sprite SolidIcon()
		{
			try
			{
				var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false);
				var core = new Color(1f, 0.78f, 0.30f, 1f);                 // 暖金
				var radius = 22f;                    // 圆盘半径（不要充满整格，否则就是个色块）
				// 23.5 is the midpoint of pixel indices 0 to 47, so the disc is centred.
				var cx = 23.5f; var cy = 23.5f;
				var cols = new Color[48 * 48];
				for (var y = 0; y < 48; y++)
					for (var x = 0; x < 48; x++)
					{
						var dx = x - cx; var dy = y - cy;
						var d = Mathf.Sqrt(dx * dx + dy * dy);
						// Alpha is full up to a distance of about 21.33, falls linearly to 0 at
						// 22, and is then scaled to at most 0.95. Corner pixels, about 33 away,
						// stay fully transparent.
						var a = Mathf.Clamp01((radius - d) * 1.5f);          // 边缘渐变
						cols[y * 48 + x] = new Color(core.r, core.g, core.b, a * 0.95f);
					}
				tex.SetPixels(cols);
				tex.Apply();
				// The sprite uses a centre pivot and 100 pixels per unit.
				var spr = Sprite.Create(tex, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100f);
				if (spr != null) spr.name = "SpartanGuardIcon";
				return spr;
			}
			catch (Exception t)
			{
				D.Err("[SPTN-SPD] 自绘图标失败: " + t);
				return null;
			}
		}

		// ---- 补丁 --------------------------------------------------------

		/// <summary>
		/// 前置：判定"这一次真的是 just guard"（比例参数大于 0 且 motion0 正规化时间落在时间窗内），
		/// 把结果记进 __state（0/1）。读不到就记 0。
		/// </summary>
		private static void Prefix(GuardChainAction __instance, out byte __state)
		{
			// Defaults to 0, so every early return means "not a just guard".
			__state = 0;
			try
			{
				if (__instance == null || _fProp == null || _fRange == null) return;
				var p = _fProp.GetValue(__instance);
				// The field value arrives boxed. A non-float, or a proportion of 0 or less,
				// records 0.
				if (!(p is float prop) || prop <= 0f) return;

				var motions = __instance.motions;
				if (motions == null || motions.Length == 0 || motions[0] == null) return;

				// The unboxing cast throws if the field is not a Vector2; the catch below then
				// leaves __state at 0.
				var win = (Vector2)_fRange.GetValue(__instance);
				var t = motions[0].normalizedTime;
				// Both window ends are inclusive. For a window of (0.1, 0.3), t = 0.2 records 1
				// and t = 0.35 records 0.
				if (t < win.x || t > win.y) return;

				__state = 1;
			}
			catch (Exception t)
			{ if (D.Once("sptn_spd_pre")) D.Err("[SPTN-SPD] Prefix 异常: " + t); }
		}

		/// <summary>
		/// 后置：格挡成功（OnTakeDamage 返回 true）⇒ 按形态给 owner 加上 12s 加成。
		/// </summary>
		private static void Postfix(GuardChainAction __instance, bool __result, byte __state)
		{
			// A false __result means the guard did not succeed, so no bonus is given.
			if (!__result || __instance == null) return;
			try
			{
				var tier = TierOf(__instance.transform);
				if (tier <= 0)
				{
					if (D.Once("sptn_spd_notier"))
						D.Warn("[SPTN-SPD] 格挡成功但认不出形态（父链无 Spartan*）→ 跳过");
					return;
				}

				var justGuard = __state != 0;
				var amount = BonusByTier[tier];

				// 能力构建不成或管理器不可用时退回 timed values
				var owner = __instance.owner;
				if (owner == null) return;
				EnsureAbility(tier, owner);
				var ab = _abilities[tier];
				// Every successful guard adds the same cached instance for that tier, shared by
				// all owners of that tier.
				if (ab != null && owner.ability != null)
				{
					owner.ability.Add(ab);
					return;
				}
				var assembly = _legacy[tier];
				if (assembly != null && owner.stat != null)
					owner.stat.AttachOrUpdateTimedValues(assembly, Duration, null);           // 12s 加成
			}
			catch (Exception t)
			{ if (D.Once("sptn_spd_post")) D.Err("[SPTN-SPD] Postfix 异常: " + t); }
		}

		/// <summary>
		/// 从本物体往上最多 10 层找名字以 "Spartan" 开头的节点（先去掉 "(Clone)" 后缀），
		/// 取其后第一个 1–9 的数字作为形态；没有数字当 1；找不到返回 0。
		/// </summary>
		private static int TierOf(Transform t)
		{
			// Checks t itself and then up to nine ancestors.
			for (var i = 0; i < 10 && t != null; i++, t = t.parent)
			{
				var raw = t.name;
				var clone = raw.IndexOf("(Clone)", StringComparison.Ordinal);
				// Cuts "(Clone)" and everything after it before the prefix test.
				if (clone >= 0) raw = raw.Substring(0, clone);
				if (!raw.StartsWith("Spartan", StringComparison.Ordinal)) continue;
				// Scanning starts at index 7, the length of "Spartan". "Spartan_3" gives 3, while
				// "Spartan" and "Spartan_0" both give 1, because 0 is not accepted.
				for (var j = 7; j < raw.Length; j++)
				{
					char c = raw[j];
					if (c >= '1' && c <= '9') return c - '0';
				}
				return 1;                                                 // 有 Spartan 前缀却没读到形态位 → 当 1 处理
			}
			return 0;
		}

		// ---- 运行时状态（按形态索引；_failed 置位后永久退回 timed values）---

		private static readonly double[] BonusByTier = { 0d, 0.30d, 0.50d, 0.70d, 1.00d };

		/// <summary>
		/// These hold the built bonus, its Values and the failure flag per tier, and each has
		/// length 5 to match BonusByTier.
		/// </summary>
		private static readonly StatBonus[] _abilities = new StatBonus[5];
		private static readonly Values[] _legacy = new Values[5];
		private static readonly bool[] _failed = new bool[5];
	}
}
