/*
 * Adds a second skill scroll whenever a prisoner chest's DropScrollAndCells.Run finishes dropping
 * the game's own scroll. Install resolves private fields and Run by reflection, and applies a
 * Harmony postfix only when all required pieces are found. RunPostfix reads the chest's weapon,
 * series and SkillInfo, and uses GradeOf to find the grade index. It then asks PickGroup for a
 * different series, which draws from the list AllGroups builds once and caches in _groups. Blocked
 * and SkillAt leave out a series already equipped at that grade or higher, and any failure leaves
 * the chest with just its original scroll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities.Weapons;
using Characters.Gear.Weapons;
using CutScenes.Shots.Events.Customs;
using HarmonyLib;
using Level;
using UnityEngine;

namespace ZalmeZo
{
	/// <summary>
	/// PRSN2：王妃/老国王 开箱给 2 个技能卷轴。
	///
	/// 原版 <see cref="DropScrollAndCells"/> 的 Run() 掉完第一轴之后，再从另一个技能系列
	/// （parent.key 与第一轴不同、且不是装备槽上已有的系列）里取*同一等级下标*的 <see cref="SkillInfo"/>，新开一轴。
	/// 选不出来，或者该等级的 SkillInfo 为空 → 这箱子只掉原版那一轴。
	/// </summary>
	internal static class Patch_Prisoner_ChestTwoSkills
	{
		/// <summary>本箱技能卷轴数（原版 1 + 补抽 1）。</summary>
		private const int ScrollsPerChest = 2;

		/// <summary>
		/// Install fills these handles, and RunPostfix and AllGroups read them, so Install must run
		/// first. When _fPassiveSkills is null, AllGroups goes straight to the scene-wide search.
		/// </summary>
		private static FieldInfo _fChest;
		private static FieldInfo _fScrollPrefab;
		private static FieldInfo _fPassiveSkills;

		/// <summary>全部 PrisonerSkillInfosByGrade 的去重缓存（首次需要时建）。</summary>
		private static List<PrisonerSkillInfosByGrade> _groups;

		/// <summary>
		/// Both log sites in RunPostfix share this counter. The skip message stops once it reaches
		/// 4 and the summary stops at 6, so logging goes quiet after a few chests.
		/// </summary>
		private static int _logCount;

		/// <summary>对 Run() 打后钩。</summary>
		internal static void Install(Harmony h)
		{
			try
			{
				var tDrop = typeof(DropScrollAndCells);
				_fChest = AccessTools.Field(tDrop, "_chest");
				_fScrollPrefab = AccessTools.Field(tDrop, "_skillScroll");
				_fPassiveSkills = AccessTools.Field(typeof(PrisonerChestPassive), "_skills");
				// Type.EmptyTypes selects the parameterless Run overload.
				var mRun = AccessTools.Method(tDrop, "Run", Type.EmptyTypes);
				var mPost = AccessTools.Method(typeof(Patch_Prisoner_ChestTwoSkills), nameof(RunPostfix),
					new[] { tDrop });

				// _fPassiveSkills is not required here; without it, AllGroups only changes where
				// it gets its list.
				if (mRun == null || mPost == null || _fChest == null || _fScrollPrefab == null)
				{
					D.Err($"[PRSN2] 缺件 —— 开箱双卷轴未安装（run={mRun != null}, post={mPost != null}, " +
						  $"chest={_fChest != null}, scroll={_fScrollPrefab != null}）");
					return;
				}
				h.Patch(mRun, postfix: new HarmonyMethod(mPost));
				D.Line($"[PRSN2][PATCHED] 国王/囚犯开箱：一次掉 {ScrollsPerChest} 个技能卷轴");
			}
			catch (Exception t)
			{
				D.Err("[PRSN2] Install 异常: " + t);
			}
		}

		// ================================================================
		// 运行时：第二个技能卷轴
		// ================================================================

		/// <summary>Run() 跑完之后（原版那一轴已经掉下）：再开第二轴。</summary>
		private static void RunPostfix(DropScrollAndCells __instance)
		{
			try
			{
				var chest = _fChest.GetValue(__instance) as PrisonerChest;
				var scrollPrefab = _fScrollPrefab.GetValue(__instance) as PrisonerSkillScroll;
				// The as-casts yield null if a field holds some other type, and then nothing
				// beyond the original drop happens.
				if (chest == null || scrollPrefab == null) return;
				var weapon = chest.weapon;
				var first = chest.skills;                 // 系列一：已经掉过一轴的那个
				var firstInfo = chest.skillInfo;          // 那个等级档的 SkillInfo
				if (weapon == null || first == null || firstInfo == null) return;

				// GradeOf matches by reference. If firstInfo is element 2 of first.skillInfos, the
				// extra scroll also uses element 2 of another series.
				var grade = GradeOf(first, firstInfo);    // 第二轴沿用原版这一轴的等级下标
				if (grade < 0)
				{
					if (_logCount < 4)
					{
						_logCount++;
						D.Line($"[PRSN2] 找不到卷轴等级下标，跳过（技能={firstInfo.name}）");
					}
					return;
				}

				var dropped = 0;
				// Slots run from 1 to ScrollsPerChest-1, so with the constant at 2 the body runs
				// once.
				for (var slot = 1; slot < ScrollsPerChest; slot++)
				{
					var second = PickGroup(first, grade, weapon);
					if (second == null) break;            // 两槽同系列 / 各 SkillInfo 都没有该档
					// PickGroup already checked grade < skillInfos.Count, so this index is in
					// range; the null check covers empty entries.
					var secondInfo = second.skillInfos[grade];
					if (secondInfo == null) break;

					// The spawn point is the dropper's position raised 0.2 units, and the scroll
					// is parented under Map.Instance.
					var dropPos = __instance.transform.position;
					dropPos.y += 0.2f;
					var scroll = UnityEngine.Object.Instantiate(scrollPrefab, dropPos, Quaternion.identity,
						Map.Instance.transform);
					if (scroll == null) break;

					scroll.SetSkillInfo(weapon, second, secondInfo);

					// 落地点左右散开，免得与原版那一轴压在一起
					var drop = scroll.GetComponent<DropMovement>();
					if (drop != null)
					{
						// Odd slots move right at +1.5 and even slots move left at -1.5, so the
						// single extra scroll drifts right.
						drop.horizontalSpeed = (slot % 2 == 1 ? 1f : -1f) * 1.5f;
						drop.maxHorizontalDistance = 1.5f;
					}
					dropped++;
				}

				if (_logCount < 6)
				{
					_logCount++;
					D.Line($"[PRSN2] 开箱：原版 1 个 + 追加 {dropped} 个卷轴（等级 {grade}，第一个系列 {first.key}）");
				}
			}
			catch (Exception t)
			{
				// The exception is caught so a failure here does not interrupt chest opening.
				if (D.Once("prsn2_run")) D.Err("[PRSN2] RunPostfix 异常: " + t);
			}
		}

		// ================================================================
		// 挑第二个技能系列
		// ================================================================

		/// <summary>info 在它所属 asset 的 skillInfos 里的下标，找不到 -1。</summary>
		private static int GradeOf(PrisonerSkillInfosByGrade g, SkillInfo info)
		{
			// Matching is by object identity, not by name.
			var list = g.skillInfos;
			for (var i = 0; i < list.Count; i++)
				if (ReferenceEquals(list[i], info)) return i;
			return -1;
		}

		/// <summary>
		/// 挑一个与原版这条系列不同、且 skillInfos 够得着 <paramref name="grade"/> 档位的技能 asset 组；
		/// 两个装备槽上已是该系列（且等级够用）的跳过，按 key 去重后随机取一个。
		/// 没有则 null（这箱子只掉一轴）。
		/// </summary>
		private static PrisonerSkillInfosByGrade PickGroup(PrisonerSkillInfosByGrade first, int grade, Weapon w)
		{
			var all = AllGroups(w);
			if (all == null || all.Count == 0) return null;

			var slot0 = SkillAt(w, 0);
			var slot1 = SkillAt(w, 1);
			var firstKey = first.key;

			var candidates = new List<PrisonerSkillInfosByGrade>(all.Count);
			for (var i = 0; i < all.Count; i++)
			{
				var g = all[i];
				if (g == null || string.IsNullOrEmpty(g.key)) continue;
				if (string.Equals(g.key, firstKey, StringComparison.OrdinalIgnoreCase)) continue;
				// 该等级档不存在 → 换下一个系列
				if (grade >= g.skillInfos.Count) continue;
				// 任一装备槽的技能就是这个系列 → 跳过
				if (Blocked(slot0, g, grade) || Blocked(slot1, g, grade)) continue;
				var dup = false;
				// Series are counted once per key, ignoring case, so each distinct series has the
				// same chance.
				for (var c = 0; c < candidates.Count; c++)
				{
					if (string.Equals(candidates[c].key, g.key, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
				}
				if (!dup) candidates.Add(g);
			}

			if (candidates.Count == 0) return null;
			// Unity's integer Random.Range excludes its maximum, so every candidate index is
			// reachable.
			return candidates[UnityEngine.Random.Range(0, candidates.Count)];
		}

		/// <summary>槽位上这个 PrisonerSkill 是否属于 g 且等级不低于 grade。</summary>
		private static bool Blocked(PrisonerSkill s, PrisonerSkillInfosByGrade g, int grade)
		{
			// An empty slot, or a skill without a parent, never blocks.
			if (s == null || s.parent == null) return false;
			// A lower-level equipped skill does not block. For example, if a slot holds series X
			// at level 1 and grade is 2, X stays eligible.
			if (s.level < grade) return false;
			return string.Equals(s.parent.key, g.key, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>currentSkills[i] 的 PrisonerSkill 组件；不存在或越下标返回 null。</summary>
		private static PrisonerSkill SkillAt(Weapon w, int i)
		{
			try
			{
				// Returns null past the end of currentSkills.
				if (w == null || w.currentSkills == null || i >= w.currentSkills.Count) return null;
				var info = w.currentSkills[i];
				return info != null ? info.GetComponent<PrisonerSkill>() : null;
			}
			catch { return null; }
		}

		/// <summary>
		/// 全部 PrisonerSkillInfosByGrade：先取武器上 PrisonerChestPassive._skills，
		/// 反射拿不到时退回 FindObjectsOfTypeAll；按 key 去重后缓存。
		/// </summary>
		private static List<PrisonerSkillInfosByGrade> AllGroups(Weapon w)
		{
			// The cache is reused while it is non-empty and its first entry still passes Unity's
			// null check. An empty result is rebuilt on the next call.
			if (_groups != null && _groups.Count > 0 && _groups[0] != null) return _groups;

			List<PrisonerSkillInfosByGrade> raw = null;
			var src = "passive";

			try
			{
				if (w != null && _fPassiveSkills != null)
				{
					// Passing true also searches inactive children.
					var passiveRoot = w.GetComponentInChildren<PrisonerChestPassiveComponent>(true);
					var passive = passiveRoot != null ? passiveRoot.baseAbility : null;
					if (passive != null)
					{
						var arr = _fPassiveSkills.GetValue(passive) as PrisonerSkillInfosByGrade[];
						if (arr != null && arr.Length > 0)
						{
							raw = new List<PrisonerSkillInfosByGrade>(arr.Length);
							for (var i = 0; i < arr.Length; i++)
								if (arr[i] != null) raw.Add(arr[i]);
						}
					}
				}
			}
			catch (Exception t) { if (D.Once("prsn2_groups_a")) D.Err("[PRSN2] 反射 _skills 异常: " + t.Message); }

			if (raw == null || raw.Count == 0)
			{
				src = "findall";
				try
				{
					// FindObjectsOfTypeAll also returns loaded assets and inactive objects, not
					// only scene objects.
					var all = Resources.FindObjectsOfTypeAll(typeof(PrisonerSkillInfosByGrade));
					raw = new List<PrisonerSkillInfosByGrade>(all.Length);
					for (var i = 0; i < all.Length; i++)
						if (all[i] is PrisonerSkillInfosByGrade g && g != null) raw.Add(g);
				}
				catch (Exception t) { if (D.Once("prsn2_groups_b")) D.Err("[PRSN2] AllGroups 异常: " + t); }
			}

			// 按 key 去重
			var groups = new List<PrisonerSkillInfosByGrade>(raw?.Count ?? 0);
			// Keys are compared ignoring case, and the first group seen for a key wins.
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (raw != null)
				for (var i = 0; i < raw.Count; i++)
				{
					var g = raw[i];
					if (g == null || string.IsNullOrEmpty(g.key)) continue;
					if (seen.Add(g.key)) groups.Add(g);
				}

			// The list is stored even when empty, but the check at the top of AllGroups still
			// rebuilds it next time.
			_groups = groups;
			D.Line($"[PRSN2] 技能系列缓存：{groups.Count} 个（来源 {src}；{(groups.Count > 0 ? groups[0].key + " … " + groups[groups.Count - 1].key : "空")}）");
			return _groups;
		}
	}
}
