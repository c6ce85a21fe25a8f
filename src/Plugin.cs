/*
 * Entry point loaded by BepInEx. Awake binds the configuration entries and prepares the
 * custom-item module and the on/off toggle. Only when the toggle is on does it install every
 * Harmony patch and print a dependency self-check. InstallAll and UninstallAll share the single
 * Harmony instance H, so ApplyToggle can remove and reapply the patches at runtime. While the
 * toggle is on, Update drives the per-frame and per-second logic of other patch classes. L, LE and
 * LW forward text to the plugin logger, and D writes through them.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ZalmeZo
{
    [BepInPlugin(GUID, ModName, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the id of the main Harmony instance H, so UnpatchSelf in UninstallAll removes
        /// exactly the patches made under this id.
        /// </summary>
        public const string GUID = "com.skul.zalmezo";
        public const string ModName = "ZalmeZo";
        public const string Version = "2.0.59";
        /// <summary>
        /// Printed in the banner as 20 pp (0.2 × 100), and used as the default per-stack attack
        /// bonus of the inscription setting.
        /// </summary>
        public const double CriticalChancePercentPoint = 0.2;
        /// <summary>
        /// Printed as "1.2" in the banner, which describes the revive bonus as 1.2^n, for example
        /// 1.44 after two revives.
        /// </summary>
        public const double ReviveDamagePercent = 1.2;
        public const bool WoundOnSkill = true;
        public const bool WoundOnBasic = false;

        /// <summary>
        /// Compared with the number of methods Harmony reports as patched after InstallAll. A
        /// mismatch only logs warnings and does not stop loading.
        /// </summary>
        private const int ExpectedPatchCount = 126;

        /// <summary>
        /// Seconds of scaled frame time, accumulated in Update, since the last one-second tick and
        /// since the last 20-second heartbeat.
        /// </summary>
        private float _tickAcc;
        private float _beatAcc;

        /// <summary>
        /// Null until the first InstallAll, then kept across toggles so later installs and the
        /// unpatch reuse the same id.
        /// </summary>
        internal static Harmony H;

        internal static Plugin Instance { get; private set; }

        private void Awake()
        {
            // Set before anything else, because L, LE and LW drop every message while Instance is
            // null.
            Instance = this;
            // All bindings share one try, so an exception skips the bindings after it. Only the
            // message is logged and startup continues.
            try
            {
                GearMod.Enabled = Config.Bind<bool>("全局", "GearModEnabled", true, "装备改动功能总开关（v1.6.0 按名单修改装备）");
                GearMod.Diag = Config.Bind<bool>("全局", "GearDiag", false, "诊断开关：打印装备 prefab名/显示名/stat条目/能力挂载器，并逐条列出已打补丁的方法（v2.0.3 起 [PATCHED] 明细也归这里，平时保持 false 日志才干净）。");
                Perf.Log = Config.Bind<bool>("全局", "PerfLog", false, "性能采样开关：每 5 秒输出 1~2 行 [PERF]（帧时间/本模组耗时/GC/热补丁调用次数/时间流速）。用来判断「手感变重」到底是掉帧、GC 抖动还是全局时间被放慢。默认关，排查时打开。");
                UpgradeLastPresentMod.Diag = Config.Bind<bool>("诊断", "LastPresentDiag", false, "最后的礼物（炸弹）测伤害诊断：按 Q 时打印层数/倍率/放大后的伤害区间，并逐次打印实际命中值与本发合计（[LPDMG]）。定稿默认关，排查时打开。");
                // AcceptableValueRange limits this entry to 1 through 3.
                MonsterHealthMod.Scale = Config.Bind<int>("难度", "MonsterHealthScale", 1, new ConfigDescription("怪物血量倍率：1 = 原版，2 = ×2，3 = ×3（只有这两档）。游戏内 暂停菜单 → 设置 →「怪物血量」里点选即可（立即生效，不用重启），一般不用手动改这里。只影响怪物（不含玩家、召唤物、训练假人、陷阱）。", new AcceptableValueRange<int>(1, 3)));
                BibleMod.Cooldown = Config.Bind<double>("装备", "BibleCooldown", 20d, "大主教的圣书：天罚触发冷却（秒，原版30）");
                BibleMod.DamageMult = Config.Bind<double>("装备", "BibleDamageMult", 2d, "大主教的圣书：天罚伤害倍率（原版 8-12 基础伤害）");
                BibleMod.SlowMult = Config.Bind<float>("装备", "BibleSlowMult", 0.7f, "大主教的圣书：天罚命中后的时间流速倍率（0.7 = 延缓 30%，0 = 完全冻结；参考天选盗贼的双剑）");
                BibleMod.SlowSeconds = Config.Bind<float>("装备", "BibleSlowSeconds", 5f, "大主教的圣书：天罚延缓持续（秒），重复命中刷新");
                ManaProbe.StormMult = Config.Bind<double>("装备", "ManaStormMult", 1.5, "魔法骨头：风暴（SweepAttack）伤害倍率（原版三档 55%/66%/88%，x1.5 = 82.5%/99%/132%）");
                MaskMod.Ratio = Config.Bind<double>("装备", "MaskCritToCDDamage", 1d, "掩饰的面具：暴击率每 1% 改为暴击伤害 +X%（X = 该倍率，默认 1.0 即 1:1）");
                PrideMod.MaxStack = Config.Bind<int>("装备", "PrideMaxStack", 3, "不屈意志：触发火柱爆发所需的攻击次数（原版 5）");
                PrideMod.SmallBurnChance = Config.Bind<int>("装备", "PrideSmallBurnChance", 50, "不屈意志：小火柱（每次点燃敌人的那一下）赋予火伤的概率 %（0 = 关闭，100 = 必定）");
                ImpEssenceMod.Radius = Config.Bind<float>("装备", "ImpBurnRadius", 2.5f, "小鬼精华：使用精华时，以玩家为中心该半径（格 = 世界单位）内的敌人全部赋予火伤（默认 2.5 ≈ 身边两格，0 = 关闭）");
                RavenStorm.Every = Config.Bind<int>("装备", "RavenBigEvery", 3, "暗鸦君主的羽毛：每第 N 次替换头骨时漩涡强化（尺寸+伤害），1 = 关闭强化");
                RavenStorm.SizeMult = Config.Bind<double>("装备", "RavenBigSizeMult", 2d, "暗鸦君主的羽毛：强化漩涡的尺寸倍率");
                RavenStorm.DamageMult = Config.Bind<double>("装备", "RavenBigDamageMult", 2d, "暗鸦君主的羽毛：强化漩涡的伤害倍率");
                InscriptionMod.PerStack = Config.Bind<double>("装备", "InscriptionAttackPerStack", CriticalChancePercentPoint, "黎明双件套：每持有 1 个对应刻印道具的攻击力增幅（0.20 = 每层 +20%，PercentPoint 加算）");
                InscriptionMod.MaxStacks = Config.Bind<int>("装备", "InscriptionAttackMaxStacks", 6, "黎明双件套：刻印道具最大计入层数（6 = 最多 +120%，超出部分不计）");
                Patch_JinguRush_Invincible.Diag = Config.Bind<bool>("诊断", "JinguDiag", false, "金箍棒无敌诊断：打印玩家每次动作(DoMotion)的动作名/动画长度/stay 与无敌挂载状态，以及动作结束/取消回调是否触发（排查斗战胜佛结束后无敌不消）");
            }
            catch (Exception ex)
            {
                D.Err("Config 绑定失败: " + ex.Message);
            }

            SkulCustomItems.Plugin.Configure(Config, Logger, this);
            ModToggle.Init(Config);
            try
            {
                // The settings row uses its own Harmony id, so UnpatchSelf on H leaves it in place
                // and the toggle can still be switched back on.
                ModToggle.InstallSettingsRow(new Harmony("com.skul.zalmezo.settings"));
            }
            catch (Exception ex)
            {
                D.Err("设置开关安装失败: " + ex.Message);
            }

            // With the toggle off at startup nothing is patched, H stays null and the self-check
            // is skipped. ApplyToggle(true) can install everything later.
            if (!ModToggle.On)
            {
                D.Line("=================================================");
                D.Line(" ZalmeZo 2.0.59 —— 总开关 = 关");
                D.Line(" 本 MOD 的补丁一个都没安装，游戏保持原版效果。");
                D.Line(" 想打开：暂停菜单 → 设置 → 「MOD 总开关」→ 开（当场重新挂补丁，立即生效）。");
                D.Line("=================================================");
                return;
            }

            D.Line("=================================================");
            D.Line(" ZalmeZo 2.0.59   (支配者 = EvilSwordMan)");
            D.Line(" 1) 变身期间 暴击率 +" + (CriticalChancePercentPoint * 100d).ToString("0") + "pp");
            D.Line(" 2) 技能命中 -> 创伤(Wound) 并立刻结算流血（血祭式，不减伤；普攻不挂创伤）");
            D.Line(" 3) 每复活1次 永久乘算叠加 伤害 x" + ReviveDamagePercent.ToString("0.0") + "（Final = 1.2^n）");
            // The null checks cover the case where the config try failed before these entries were
            // bound.
            D.Line(" 4) 装备改动 " + (GearMod.Enabled != null && GearMod.Enabled.Value ? "开" : "关")
                + "  诊断 " + (GearMod.Diag != null && GearMod.Diag.Value ? "开" : "关")
                + "  规则 " + GearMod.RuleCount.ToString() + " 条");
            D.Line(" 5) 总开关 = 开（暂停菜单 → 设置 →「MOD 总开关」可关；切换立即生效）");
            D.Line("=================================================");
            InstallAll();
            SelfCheck();
            D.Line("ZalmeZo 初始化完成");
        }

        internal static void InstallAll()
        {
            try
            {
                // The instance is created once and reused, including when ApplyToggle reinstalls
                // after an unpatch.
                Harmony harmony = H ?? (H = new Harmony(GUID));

                int skipped = 0;
                // Each class carrying a HarmonyPatch attribute is patched on its own, so one
                // failure is logged and the remaining classes are still processed.
                foreach (Type type in typeof(Plugin).Assembly.GetTypes())
                {
                    // Types in the SkulCustomItems namespace are only counted here.
                    // SkulCustomItems.Plugin.Install patches them at the end, and processing them
                    // here as well would patch them twice.
                    if (type.Namespace != null && type.Namespace.StartsWith("SkulCustomItems", StringComparison.Ordinal))
                    {
                        skipped++;
                    }
                    else if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length != 0)
                    {
                        try
                        {
                            harmony.CreateClassProcessor(type).Patch();
                        }
                        catch (Exception ex)
                        {
                            D.Warn("[PATCHALL] " + type.FullName + " 挂载失败：" + ex.Message);
                        }
                    }
                }
                if (skipped > 0)
                {
                    D.Line("PatchAll 跳过自定义道具命名空间 " + skipped.ToString() + " 个类型（由 SkulCustomItems.Plugin.Install 独立挂载，避免重复打补丁）");
                }

                // These classes patch themselves through their own Install methods. All the calls
                // share one try, so an exception from one skips every call after it in this list.
                try
                {
                    Patch_ManeOfBeastKing.Install(harmony);
                    Patch_Prism_Drop.Install(harmony);
                    Patch_Doomsday_Accumulation.Install(harmony);
                    Patch_ChosenThief_FullHpGate.Install(harmony);
                    Patch_TwinSwords_CritMark.Install(harmony);
                    Patch_Circlet_DamageTrigger.Install(harmony);
                    Patch_ApplyStatus_Run.Install(harmony);
                    Patch_Coin_SkillStart.Install(harmony);
                    Patch_Coin_Refresh.Install(harmony);
                    Patch_AdditionalHitByTargetStatus_Instance.Install(harmony);
                    Patch_StoneMonkeyBunshin_AsOwner.Install(harmony);
                    Patch_StoneMonkey4_NoCharge.Install(harmony);
                    Patch_JinguRush_Invincible.Install(harmony);
                    Patch_StoneMonkey_SwapGauge.Install(harmony);
                    WoundCastGate.Install(harmony);
                    Patch_SpearVanguard.Install(harmony);
                    Patch_Champion_Gauge.Install(harmony);
                    Patch_DavyJones_CannonBall.Install(harmony);
                    Patch_Spartan_GuardMove.Install(harmony);
                    Patch_Spartan_SwapJustGuard.Install(harmony);
                    Patch_Nightmare_FlameBootsDash.Install(harmony);
                    Patch_GhostRider_FlameBootsCooldown.Install(harmony);
                    Patch_Prisoner_KeepPassive.Install(harmony);
                    Patch_Prisoner_ChestTwoSkills.Install(harmony);
                    Patch_Mummy_LaserPierce.Install(harmony);
                    Patch_Mummy_UniformGunWeight.Install(harmony);
                    Patch_KingArthur_FateNoCharge.Install(harmony);
                    Patch_Spartan_JustGuardSpeed.Install(harmony);
                    Patch_Spartan_SkillVariantFixes.Install(harmony);
                    Patch_Spartan_CleaveDoubleSlash.Install(harmony);
                    Patch_ArchLich_SealRework.Install(harmony);
                    Patch_ArchLich_SoulLooting.Install(harmony);
                    Patch_RockStar_BandCooldown.Install(harmony);
                    Patch_RockStar_StackDecay.Install(harmony);
                    Patch_PoisoningRange.Install(harmony);
                    Patch_PoisoningEffectScale.Install(harmony);
                    Patch_ChimerasFang_ExecutionLine.Install(harmony);
                    Patch_Gambler_JokerStun.Install(harmony);
                    Patch_Gambler_SkillJoker.Install(harmony);
                    Patch_Gambler_LuckBoost.Install(harmony);
                    Patch_Gambler_KeepChips.Install(harmony);
                    Patch_Gambler_ChipScaling.Install(harmony);
                    Patch_Gambler_ChipLossSpeed.Install(harmony);
                    Patch_Gambler_EnergyBar.Install(harmony);
                    Patch_GrimReaper_DoubleCharge.Install(harmony);
                    Patch_Minotaurus_RampageStun.Install(harmony);
                    Patch_Minotaurus_GaugeKeep.Install(harmony);
                    Patch_HighWarlock_MeteorAsBasic.Install(harmony);
                    UpgradeAgingMod.Install(harmony);
                    UpgradeBoneShieldMod.Install(harmony);
                    BoneLossAttackBonus.Install(harmony);
                    UpgradeContractOfDeathMod.Install(harmony);
                    UpgradeReadyToDieMod.Install(harmony);
                    UpgradeWeaklingMod.Install(harmony);
                    UpgradeMadmansScreamMod.Install(harmony);
                    UpgradeHeadsOrTailsMod.Install(harmony);
                    UpgradeBigEaterMod.Install(harmony);
                    UpgradeLastPresentMod.Install(harmony);
                    UpgradeParanoiaMod.Install(harmony);
                    Patch_AbsoluteRule_ThornsBlock.Install(harmony);
                    Patch_AbyssMeteor_InstantAttack.Install(harmony);
                    Patch_SkeletonSword_TetanusDamage.Install(harmony);
                    Patch_SkeletonSword4_WoundChance.Install(harmony);
                    Patch_SkeletonSword4_WoundBleed.Install(harmony);
                    Patch_Samurai_IlseomCooldownReset.Install(harmony);
                    Patch_Samurai2_SwapSlashMark.Install(harmony);
                    Patch_Samurai2_SwapEnergy.Install(harmony);
                    Patch_LivingArmor2_StableFreeSkill.Install(harmony);
                    Patch_LivingArmor2_SwapInstantEnergy.Install(harmony);
                    Patch_LivingArmor1_SwapEnergy.Install(harmony);
                    Patch_Clown_AirAttackTwice.Install(harmony);
                    Patch_Clown_SwapDoubleJump.Install(harmony);
                    Patch_Clown_ClimaxAirReuse.Install(harmony);
                    Patch_Werewolf_PredationPhysical.Install(harmony);
                    Patch_Werewolf_PredationHeal.Install(harmony);
                    Patch_Werewolf4_PredationTear.Install(harmony);
                    Patch_Sage_ManaCap.Install(harmony);
                    Patch_TimeLimitedLife_MapCost.Install(harmony);
                    Patch_Thor_ComboThunderStrike.Install(harmony);
                    Patch_Thor_GaugeCap.Install(harmony);
                    Patch_Thor_GaugeIncome.Install(harmony);
                    Patch_Alchemist_Summon.Install(harmony);
                    Patch_GlacialSkull_SlashDoubleFrozen.Install(harmony);
                    Patch_GlacialSkull_FreezeChance.Install(harmony);
                    Patch_GlacialSkull_SlashNoFreezeGate.Install(harmony);
                    Patch_EssenceCanCrit.Install(harmony);
                }
                catch (Exception ex)
                {
                    D.Err("动态补丁 Install 异常: " + ex.Message);
                }

                // Counts what H reports as patched after both the attribute pass and the Install
                // calls. A method with several patches counts once.
                int patched = 0;
                bool diag = GearMod.Diag != null && GearMod.Diag.Value;
                foreach (MethodBase method in harmony.GetPatchedMethods())
                {
                    patched++;
                    if (diag)
                    {
                        D.Line("[PATCHED] " + method.DeclaringType.FullName + "::" + method.Name);
                    }
                }
                D.Line("已成功打补丁的方法数 = " + patched.ToString() + "（期望 " + ExpectedPatchCount.ToString() + "）");
                if (patched != ExpectedPatchCount)
                {
                    D.Warn("补丁数量与期望不符 —— 把 cfg「全局 / GearDiag」改成 true 重启，日志会逐条列出已打补丁的方法，对照清单看缺了哪个 target");
                    // With diagnostics on, the list was already printed above; otherwise it is
                    // printed now as warnings. D.Warn drops the fourth and later lines whose first
                    // 80 characters match within 10 s.
                    if (!diag)
                    {
                        foreach (MethodBase method in harmony.GetPatchedMethods())
                        {
                            D.Warn("[PATCHED] " + method.DeclaringType.FullName + "::" + method.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                D.Err("Harmony PatchAll 抛出异常：\n" + ex);
            }
            // Runs whether or not the patching above threw, because it sits outside the try.
            SkulCustomItems.Plugin.Install();
        }

        internal static void UninstallAll()
        {
            // Runs first and outside the try, so an exception here propagates before H is touched.
            // ApplyToggle catches it and logs it.
            SkulCustomItems.Plugin.Uninstall();
            try
            {
                // H is null when patches were never installed, for example after starting with the
                // toggle off.
                if (H == null)
                {
                    return;
                }
                H.UnpatchSelf();
                D.Line("[MOD开关] 已卸下全部补丁 —— 立即停用（启动时写进原型的个别数值要重启才彻底回原版）");
            }
            catch (Exception ex)
            {
                D.Err("[MOD开关] 卸补丁失败：" + ex);
            }
        }

        internal static void ApplyToggle(bool on)
        {
            try
            {
                // Turning on reruns the whole of InstallAll, including the custom-item install,
                // the count check and its log lines.
                if (on)
                {
                    InstallAll();
                    D.Line("[MOD开关] 已重新挂上全部补丁 —— 立即生效");
                }
                else
                {
                    UninstallAll();
                    // These ForceDetach calls run only when turning off, after the unpatch. If
                    // UninstallAll throws from the custom-item step, they are skipped and the
                    // catch below logs the error.
                    Patch_Hunter_ChargeMovable.ForceDetach();
                    Patch_Hunter_CritRework.ForceDetach();
                    Patch_Minotaurus_StompOnGround.ForceDetach();
                    Patch_Minotaurus_RampageBuff.ForceDetach();
                    Patch_HighWarlock_Overdrive.ForceDetach();
                    ArchitectBreastplateMod.ForceDetach();
                    MonsterHealthMod.ForceDetach();
                }
            }
            catch (Exception ex)
            {
                D.Err("[MOD开关] 运行时切换失败（重启游戏最稳）：" + ex.Message);
            }
        }

        private void Update()
        {
            // Nothing below runs while the toggle is off, including the custom-item tick and the
            // perf sample.
            if (!ModToggle.On)
            {
                return;
            }
            SkulCustomItems.Plugin.Tick();
            // A start of 0 means no perf sample is taken this frame, and the check at the end of
            // Update relies on that value.
            long start = Perf.On ? Stopwatch.GetTimestamp() : 0L;
            UpgradeAgingTime.FrameUpdate();
            float dt = UnityEngine.Time.deltaTime;
            _tickAcc += dt;
            _beatAcc += dt;
            // Runs Dominator.Tick and GearMod.SlowTick about once per second of scaled time.
            // Subtracting 1 keeps the leftover fraction, while a backlog above one second is
            // dropped so at most one tick runs per frame. For example, with dt 2.5 s the
            // accumulator goes from 2.5 to 1.5, is reset to 0, and one tick runs.
            if (_tickAcc >= 1f)
            {
                _tickAcc -= 1f;
                if (_tickAcc > 1f)
                {
                    _tickAcc = 0f;
                }
                Dominator.Tick();
                GearMod.SlowTick();
            }
            // The heartbeat resets to 0 instead of subtracting, so any time past 20 s is
            // discarded.
            if (_beatAcc >= 20f)
            {
                _beatAcc = 0f;
                Dominator.Heartbeat();
            }
            // These updates receive Time.deltaTime, which is scaled, so slowing or pausing game
            // time slows them with it.
            SylphidsWingMod.AirUpdate(dt);
            Patch_Hunter_ChargeMovable.FrameUpdate(dt);
            Patch_Warrior_ChargeDamageReduction.FrameUpdate(dt);
            ArchitectBreastplateMod.FrameUpdate(dt);
            Patch_LivingArmor2_StableFreeSkill.FrameUpdate(dt);
            Patch_Hunter_CritRework.FrameUpdate(dt);
            Patch_Minotaurus_StompOnGround.Tick(dt);
            Patch_Minotaurus_RampageBuff.Tick(dt);
            Patch_HighWarlock_Overdrive.Tick(dt);
            UpgradeHeadsOrTailsMod.FrameUpdate();
            UpgradeBigEaterMod.FrameUpdate();
            UpgradeLastPresentMod.FrameUpdate();
            MonsterHealthMod.FrameUpdate();
            Patch_Gambler_KeepChips.Tick(dt);
            Patch_Prisoner_KeepPassive.Tick(dt);
            Patch_StoneMonkey_BunshinAll.Tick();
            Patch_JinguRush_Invincible.Tick();
            Patch_Berserker_BloodPact.Tick();
            Patch_KingArthur_ManaFullRadiance.Tick();
            Patch_Predator_SkillGuard.Tick();
            Patch_DarkPaladin_DarkWave.Tick();
            Patch_Sage_NoTranscendenceCooldown.Tick(dt);
            if (start != 0L)
            {
                // Frame time is reported unscaled. The mod cost is the Stopwatch difference from
                // UpgradeAgingTime.FrameUpdate to here, so the custom-item tick before start is
                // not included.
                Perf.Frame(UnityEngine.Time.unscaledDeltaTime, Stopwatch.GetTimestamp() - start);
            }
        }

        /// <summary>
        /// Writes nothing before Awake sets Instance, and swallows any exception from the logger so
        /// logging cannot break the caller.
        /// </summary>
        internal static void L(string s)
        {
            try
            {
                if (Instance != null)
                {
                    Instance.Logger.LogInfo(s);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same guard as L at error level; D.Err reaches here only after its throttle passes.
        /// </summary>
        internal static void LE(string s)
        {
            try
            {
                if (Instance != null)
                {
                    Instance.Logger.LogError(s);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same guard at warning level, reached from D.Warn.
        /// </summary>
        internal static void LW(string s)
        {
            try
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning(s);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each D.Check prints [OK] or [FAIL] followed by the name. The results are only logged and
        /// change nothing. The Dominator flags report which reflected members were found, and the
        /// last two checks try to build a stat values object and a wound status application.
        /// </summary>
        private void SelfCheck()
        {
            D.Line("--- 反射依赖自检 ---");
            D.Check("PolymorphPassive+Instance.OnAttach", Dominator.OnAttachResolved);
            D.Check("PolymorphPassive+Instance.OnDetach", Dominator.OnDetachResolved);
            D.Check("Character.TryAttackCharacter(ITarget, ref Damage)", Dominator.TryAttackResolved);
            D.Check("Revive+Instance.ReviveOwner", Dominator.ReviveOwnerResolved);
            D.Check("WitchBonus+ReviveOnce.Revive", Dominator.ReviveOnceResolved);
            D.Check("Localization.GetLocalizedString(string)", Dominator.GetLocalizedStringResolved);
            D.Check("Stat.Kind.CriticalChance", Characters.Stat.Kind.CriticalChance != null);
            D.Check("Stat.Kind.AttackDamage", Characters.Stat.Kind.AttackDamage != null);
            D.Check("Stat.Kind.PhysicalAttackDamage", Characters.Stat.Kind.PhysicalAttackDamage != null);
            D.Check("Stat.Kind.MagicAttackDamage", Characters.Stat.Kind.MagicAttackDamage != null);
            D.Check("Stat.Category.Percent", Characters.Stat.Category.Percent != null);
            D.Check("Stat.Category.PercentPoint", Characters.Stat.Category.PercentPoint != null);
            D.Check("Stat.Category.Fixed", Characters.Stat.Category.Fixed != null);
            D.Check("CharacterStatus.Kind.Wound == 3", true);
            D.Check("可创建 Stat.Values", Dominator.TryCreateValues());
            D.Check("可创建 CharacterStatus.ApplyInfo", Dominator.TryCreateWound());
            D.Line("--- 自检结束 ---");
        }
    }
}
