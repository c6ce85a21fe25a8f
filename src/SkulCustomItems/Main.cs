/*
 * Defines the custom items as a table of definitions and builds an item reference for each one,
 * with sprites baked from embedded raw RGBA data or a generated placeholder. It also carries the
 * post-processing step for the sword variant. ItemDefs.All holds the definitions, and
 * CustomItemReference copies a definition's name, rarity, keywords and text key together with the
 * sprites that IconLibrary produces. An ItemDef's PostProcess delegate takes the instantiated
 * Item. For the sword that delegate is MakePhysical, which rewrites every AdditionalHit to
 * physical damage and then calls TintEffect. TintEffect recolours the spawn effects using a text
 * config that is read at most once per process. Reflected FieldInfos and an error counter are kept
 * in static fields and shared across all calls.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Characters;
using Characters.Abilities;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Operations;
using Characters.Operations.Fx;
using GameResources;
using Level;
using Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;
using Attribute = Characters.Damage.Attribute;

namespace SkulCustomItems
{
    /// <summary>
    /// 一个自定义道具的全部数据。新增道具只要在 ItemDefs 里追加一项就行。
    /// </summary>
    internal sealed class ItemDef
    {
        /// <summary>
        /// Id feeds GearName ("CI-" + Id), the embedded resource names "&lt;Id&gt;.raw" and
        /// "&lt;Id&gt;_thumb.raw", and the placeholder colour seed. ById returns the first match,
        /// so ids must be unique.
        /// </summary>
        internal string Id;            // 道具ID：决定 Item 名字（CI-<Id>）、图标文件名
        internal string DisplayName;   // 默认显示名 / 介绍名
        internal string Desc;          // 介绍描述
        internal string Flavor;        // 介绍风味文本（可空）
        internal Rarity Rarity;
        internal Inscription.Key Keyword1;
        internal Inscription.Key Keyword2;
        internal bool RandomKeywords;  // true=随机出2种刻印；false=用上面写死的
        internal Stat.Value[] Stats;   // 自带属性；可为空数组
        internal string TemplateName;  // 模板 Item 名；null=白板道具（不依赖任何原装道具）
        internal bool KeepAbilities;   // true=保留模板的技能
        /// <summary>
        /// Receives the instantiated Item after creation; in this table only the sword entry sets
        /// it.
        /// </summary>
        internal Action<Item> PostProcess; // 实例化后对道具再改写（无形之剑·改：把额外伤害改物理）
        /// <summary>
        /// A value of 0 or less falls back to Size (32). The embedded raw data must be exactly
        /// IconW*IconH*4 bytes or it is rejected, e.g. 23×25 needs 2300 bytes.
        /// </summary>
        internal int IconW, IconH;     // 图标原始尺寸（像素）；0=默认 32

        /// <summary>
        /// For example, Id "TouchStone" gives "CI-TouchStone", and the name key becomes
        /// "item/CI-TouchStone/name".
        /// </summary>
        internal string GearName { get { return "CI-" + Id; } }   // 道具名
        internal string KeyBase { get { return "item/" + GearName; } } // 文本键前缀：$"{KeyBase}/name" 等
    }

    /// <summary>
    /// 道具总表。新道具追加到下面即可。
    /// </summary>
    internal static class ItemDefs
    {
        internal static readonly ItemDef[] All = new ItemDef[]
        {
            new ItemDef
            {
                Id = "TouchStone",
                DisplayName = "髓印",
                Desc = "额外获得 2 个道具栏位\n（自身占 1 格，卸下即收回）\n多出的格子在道具栏第 2 页，按 Q / E 翻页查看\n刻印：随机 2 种",
                Flavor = "骨头记性很好。摸过它的人，它都替他们多背一件东西。",
                Rarity = Rarity.Legendary,
                Keyword1 = Inscription.Key.Treasure,
                Keyword2 = Inscription.Key.Passive,
                RandomKeywords = true,
                Stats = new Stat.Value[] { },
            },
            new ItemDef
            {
                Id = "SlimeChest",
                DisplayName = "史莱姆的宝箱",
                Desc = "携带期间，累计开满 10 / 30 / 50 个宝物箱时\n各生成一个复制宝箱（累计上限 50，每局 3 个）\n打开复制宝箱可随机复制身上一件道具并掉出\n（保留刻印与层数；装备本身不会被复制）\n进度随房间存档同步，没离开房间就退出重进会\n连同本次开箱一起回退\n另外，每个房间会额外让一名敌人携带宝物箱\n（该箱为原版宝物箱；多件携带不叠加）\n刻印：宝物 / 宝物（单件即触发宝物 2 件套）",
                Flavor = "咻——我变！嗯……怎么变出来的比原来还多？",
                Rarity = Rarity.Legendary,
                Keyword1 = Inscription.Key.Treasure,
                Keyword2 = Inscription.Key.Treasure,
                Stats = new Stat.Value[] { },
            },
            new ItemDef
            {
                Id = "InvisibleKnifeR",
                DisplayName = "无形之剑·改",
                Desc = "暴击概率增加10%。\n暴击时使用无形之剑进行刺击，造成额外<color=#C2410C>物理伤害</color>。",
                Flavor = "看不见刃的剑。被它刺中的伤口，这次是实打实的。",
                Rarity = Rarity.Rare,
                Keyword1 = Inscription.Key.Critical,
                Keyword2 = Inscription.Key.Extract,
                Stats = new Stat.Value[] { new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, 0.10) },
                TemplateName = "InvisibleKnife",
                KeepAbilities = true,                 // 保留模板技能
                PostProcess = InvisibleKnifeMod.MakePhysical,   // 额外伤害 Magic → Physical
                IconW = 23, IconH = 25,               // 源图 23×25
            },
        };

        /// <summary>
        /// Linear scan with ordinal string equality; an unknown or null id returns null.
        /// </summary>
        internal static ItemDef ById(string id)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].Id == id) return All[i];
            return null;
        }
    }

    /// <summary>
    /// 自定义道具的 ItemReference：名字、稀有度、图标、文本键与刻印都取自 ItemDef。
    /// </summary>
    internal sealed class CustomItemReference : ItemReference
    {
        internal ItemDef Def;

        internal CustomItemReference(ItemDef def, string templatePath, Sprite icon, Sprite thumb)
        {
            Def = def;
            name = def.GearName;
            // The custom scheme makes these references distinguishable from the game's own guids.
            guid = "skul_custom_item://" + def.Id;   // 伪 addressable，存档/调试可认出
            // The path is the given template path, not one belonging to this item.
            path = templatePath;
            // Obtainable when the config entry has not been bound yet (null) or is set to true.
            obtainable = Plugin.NaturalDrop == null || Plugin.NaturalDrop.Value;
            needUnlock = false;
            rarity = def.Rarity;
            this.icon = icon;                 // 世界里的掉落图标（自定义）
            unlockIcon = icon;
            thumbnail = thumb;                // 缩略图
            // Only the name key is set here; the other text keys under KeyBase follow the same
            // "item/CI-<Id>/…" prefix.
            displayNameKey = def.KeyBase + "/name";
            // Always the definition's fixed pair, whatever RandomKeywords says.
            prefabKeyword1 = def.Keyword1;
            prefabKeyword2 = def.Keyword2;
        }
    }

    /// <summary>
    /// 自定义图标库：把内嵌的 RGBA 裸数据烤成 Sprite（ppu = 32）。
    /// 找不到内嵌数据时用按道具 ID 生成的占位图。自做 Sprite、hideFlags=DontUnloadUnusedAsset。
    /// </summary>
    internal static class IconLibrary
    {
        internal const int Size = 32;    // 每道具图标源图宽高（px）；可在 ItemDefs 里用 IconW/IconH 单独覆盖
        internal const int Scale = 4;
        /// <summary>
        /// With ppu equal to the source size, a 32-px icon spans one world unit, and a 23×25 icon
        /// spans about 0.72×0.78 units.
        /// </summary>
        internal const int Ppu = Size;   // 32
        internal const int ThumbSize = 100; // 内嵌的 100×100 缩略图（缺失时才回落：采样 IconW×IconH）

        /// <summary>
        /// Builds the world/drop sprite at the definition's size. If the embedded data is missing
        /// or the wrong length, it uses a 32×32 placeholder instead.
        /// </summary>
        internal static Sprite GetIcon(ItemDef def)
        {
            int w = def.IconW > 0 ? def.IconW : Size;
            int h = def.IconH > 0 ? def.IconH : Size;
            byte[] raw = LoadRaw(def.Id, w, h);
            // Resetting w and h is required: the placeholder buffer is 32×32×4 bytes, and keeping
            // the 23×25 size would mismatch the texture upload and the Rect.
            if (raw == null) { w = Size; h = Size; raw = BuildPlaceholder(def.Id); }
            Sprite sprite = Sprite.Create(MakeTexture(raw, w, h, "CI_tex_" + def.Id),
                new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), Ppu);
            sprite.name = def.GearName + "_icon";
            // Keeps Unity's unused-asset cleanup from destroying a sprite that no scene object
            // references.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        // 缩略图优先用内嵌的 100×100；缺失时才回落到原图最近邻放大到 128×128。
        internal static Sprite GetThumb(ItemDef def)
        {
            // The embedded thumbnail must be exactly 100×100×4 = 40000 bytes; otherwise the
            // upscaled fallback below is used.
            byte[] tw = LoadRaw(def.Id + "_thumb", ThumbSize, ThumbSize);
            if (tw != null)
            {
                Sprite ts = Sprite.Create(MakeTexture(tw, ThumbSize, ThumbSize, "CI_thumb_tex_" + def.Id),
                    new Rect(0f, 0f, ThumbSize, ThumbSize), new Vector2(0.5f, 0.5f), Ppu);
                ts.name = def.GearName;
                ts.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return ts;
            }
            int w = def.IconW > 0 ? def.IconW : Size;
            int h = def.IconH > 0 ? def.IconH : Size;
            byte[] raw = LoadRaw(def.Id, w, h);
            if (raw == null) { w = Size; h = Size; raw = BuildPlaceholder(def.Id); }
            // Fallback: the icon (or placeholder) is upscaled to 128×128 by nearest-neighbour
            // sampling.
            int n = 128;                                   // 输出 128×128
            byte[] outp = new byte[n * n * 4];
            for (int y = 0; y < n; y++)
            {
                // Integer division keeps the index below h. With h=25, y=127 gives 3175/128 = 24
                // (the last row) and y=5 gives 0.
                int sy = y * h / n;                       // 最近邻采样
                for (int x = 0; x < n; x++)
                {
                    int sx = x * w / n;
                    // s indexes the source pixel and d the output pixel, both top-down and 4 bytes
                    // per pixel.
                    int s = (sy * w + sx) * 4, d = (y * n + x) * 4;
                    outp[d] = raw[s]; outp[d + 1] = raw[s + 1]; outp[d + 2] = raw[s + 2]; outp[d + 3] = raw[s + 3];
                }
            }
            Sprite sprite = Sprite.Create(MakeTexture(outp, n, n, "CI_thumb_tex_" + def.Id),
                new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), n);
            sprite.name = def.GearName;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>
        /// Precondition: the buffer holds exactly w*h*4 top-down RGBA bytes. Every caller
        /// guarantees this through LoadRaw's length check or by building the buffer itself.
        /// </summary>
        private static Texture2D MakeTexture(byte[] rgbaTopDown, int w, int h, string name)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.filterMode = FilterMode.Point;            // 像素画道具：锐利的像素边
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Unity 的纹理原点在左下，源数据是左上起算 → 按行倒序复制到新缓冲。
            byte[] data = new byte[rgbaTopDown.Length];
            int stride = w * 4;
            for (int y = 0; y < h; y++)
                System.Buffer.BlockCopy(rgbaTopDown, y * stride, data, (h - 1 - y) * stride, stride);
            // For RGBA32 without mipmaps, this expects exactly w*h*4 bytes.
            tex.LoadRawTextureData(data);
            // The texture becomes non-readable afterwards, so later CPU reads such as GetPixels
            // would fail.
            tex.Apply(false, true);                       // 读完即释放 CPU 内存
            return tex;
        }

        /// <summary>
        /// Returns null when the resource is absent, has the wrong length, is read short, or
        /// throws. Callers treat null as "use the placeholder".
        /// </summary>
        private static byte[] LoadRaw(string id, int w, int h)
        {
            try
            {
                Assembly asm = typeof(IconLibrary).Assembly; // 在本程序集的内嵌资源里找
                string res = "SkulCustomItems.Icons." + id + ".raw";
                using (Stream s = asm.GetManifestResourceStream(res))
                {
                    if (s == null) return null;
                    // The length must match the expected size exactly; the default 32×32 expects
                    // 4096 bytes.
                    if (s.Length != w * h * 4)
                    {
                        D.Err("图标原始数据长度不对：" + res + " = " + s.Length + "（期望 " + (w * h * 4) + "）");
                        return null;
                    }
                    byte[] data = new byte[s.Length];
                    int off = 0;
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream ends.
                    while (off < data.Length)
                    {
                        int r = s.Read(data, off, data.Length - off);
                        if (r <= 0) break;
                        off += r;
                    }
                    return off == data.Length ? data : null;
                }
            }
            catch (Exception e)
            {
                D.Warn("读内嵌图标失败(" + id + ")：" + e.Message);
                return null;
            }
        }

        // 兜底占位：根据道具 ID 生成稳定的配色 32×32（道具丢了图也能认出来，而不是空白）
        private static byte[] BuildPlaceholder(string id)
        {
            // Pixels outside the box stay zero, which is fully transparent.
            byte[] o = new byte[Size * Size * 4];
            int h = 0;
            // A 31-multiplier string hash that wraps on overflow. For "AB", 65*31+66 = 2081, and
            // 2081 % 360 = 281, giving hue ≈ 0.78.
            for (int i = 0; i < id.Length; i++) h = h * 31 + id[i];
            // Masking off the sign bit keeps the remainder in 0–359 even after the hash wraps
            // negative.
            float hue = (h & 0x7fffffff) % 360 / 360f;
            // Three shades of one hue: a mid fill, a dark frame and a pale accent.
            Color bg = Hsv(hue, 0.55f, 0.85f), frame = Hsv(hue, 0.75f, 0.35f), accent = Hsv(hue, 0.25f, 1f);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // The box covers 3..28 on both axes, and its one-pixel border at 3 and 28 uses
                    // the frame colour.
                    bool box = x >= 3 && x < Size - 3 && y >= 3 && y < Size - 3;
                    bool edge = box && (x == 3 || x == Size - 4 || y == 3 || y == Size - 4);
                    if (!box) continue;
                    Color c = edge ? frame : bg;
                    // A 2×6 accent bar at x 5–6, y 5–10. The rows are top-down, so after
                    // MakeTexture's flip it sits near the top-left.
                    if (!edge && x >= 5 && x < 7 && y >= 5 && y < 11) c = accent;
                    int p = (y * Size + x) * 4;
                    o[p] = (byte)(Mathf.Clamp01(c.r) * 255f);
                    o[p + 1] = (byte)(Mathf.Clamp01(c.g) * 255f);
                    o[p + 2] = (byte)(Mathf.Clamp01(c.b) * 255f);
                    o[p + 3] = 255;
                }
            D.Warn("道具 " + id + " 没有内嵌图标，已用程序化占位图（" + Size + "×" + Size + "）");
            return o;
        }

        /// <summary>
        /// Piecewise-linear hue-to-RGB conversion. Saturation blends from white, and value scales
        /// the result. For h=0: r=1, g=0, b=0; with s=0.55, g and b become 0.45 before scaling by
        /// v.
        /// </summary>
        private static Color Hsv(float h, float s, float v)
        {
            float r = Mathf.Clamp01(Mathf.Abs(h * 6f - 3f) - 1f);
            float g = Mathf.Clamp01(2f - Mathf.Abs(h * 6f - 2f));
            float b = Mathf.Clamp01(2f - Mathf.Abs(h * 6f - 4f));
            return new Color(Mathf.Lerp(1f, r, s) * v, Mathf.Lerp(1f, g, s) * v, Mathf.Lerp(1f, b, s) * v, 1f);
        }
    }

    /// <summary>
    /// 无形之剑·改 —— 把道具里所有 AdditionalHit 的额外伤害属性改成物理，
    /// 并按配置文件给刺击特效（SpawnEffect）着色。
    /// </summary>
    internal static class InvisibleKnifeMod
    {
        /// <summary>
        /// These caches are shared by MakePhysical and TintEffect. The single _err counter only
        /// grows, so once earlier messages have raised it, later capped messages stay silent.
        /// </summary>
        private static FieldInfo _fAdditionalHit, _fAttribute;
        private static int _err;

        /// <summary>
        /// Finds every AdditionalHit in the item, including inactive children. It sets each hit's
        /// private attribute to Physical and, if at least one was changed, tints the effects.
        /// </summary>
        internal static void MakePhysical(Item item)
        {
            if (item == null) return;
            try
            {
                if (_fAdditionalHit == null) _fAdditionalHit = typeof(AdditionalHit).GetField("_additionalHit", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_fAttribute == null) _fAttribute = typeof(HitInfo).GetField("_attribute", BindingFlags.NonPublic | BindingFlags.Instance);
                // If either field is missing, it returns before touching the item, so no tint is
                // applied either.
                if (_fAdditionalHit == null || _fAttribute == null)
                {
                    if (_err++ < 1) D.Err("[IK] 找不到 AdditionalHit._additionalHit 或 HitInfo._attribute（hit=" + (_fAdditionalHit != null) + ", attr=" + (_fAttribute != null) + "） —— 无形之剑·改 仍是魔法伤害");
                    return;
                }
                int cnt = 0;
                bool hadMagic = false;
                AbilityComponent[] comps = item.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] == null) continue;
                    IAbility a = comps[i].ability;
                    // Abilities that are not AdditionalHit are left untouched.
                    if (!(a is AdditionalHit)) continue;
                    HitInfo hit = _fAdditionalHit.GetValue(a) as HitInfo;
                    if (hit == null)
                    {
                        if (_err++ < 3) D.Warn("[IK] AdditionalHit._additionalHit 为 null，跳过");
                        continue;
                    }
                    // hadMagic only changes the log text; the write below happens whatever the
                    // previous attribute was.
                    if ((Attribute)_fAttribute.GetValue(hit) == Attribute.Magic) hadMagic = true;
                    // HitInfo is a reference type (it is read with "as"), so this mutates the
                    // ability's own HitInfo in place with no write-back.
                    _fAttribute.SetValue(hit, Attribute.Physical);   // 额外伤害属性 → 物理
                    cnt++;
                }
                // With nothing rewritten, it returns here and TintEffect is skipped.
                if (cnt == 0)
                {
                    if (_err++ < 3) D.Err("[IK] 无形之剑·改 没找到 AdditionalHit —— 刺击伤害不会变成物理");
                    return;
                }
                if (D.Once("ik_physical"))
                    D.Info("[IK] 无形之剑·改：额外伤害 Magic → Physical，改写 " + cnt + " 个 AdditionalHit" + (hadMagic ? "" : "（注意：模板里本来就不是 Magic，可能是游戏版本变了）"));
                // Tinting runs only after at least one hit has been made physical.
                TintEffect(item);
            }
            catch (Exception e)
            {
                // The exception is logged (capped) and swallowed, so it never leaves this method.
                if (_err++ < 3) D.Err("[IK] 改写异常：" + e);
            }
        }

        // ===== 刺击特效着色 =====
        // hue / color / blend 三个参数写在 BepInEx/config/SkulCustomItems.effecthue.txt，
        // 运行时改写道具里每个 SpawnEffect 的 _info（反射取）。
        // color 格式 r,g,b[,a] 0–1 浮点；缺省/解析失败 = 1,1,1,1 = 完全关闭。
        // blend：0 = Normal、1 = Darken（Min）、2 = Lighten（Max）、3 = LinearBurn（RevSub）、4 = LinearDodge（Add One/One）。

        private const int DefaultHue = 140;
        private const int DefaultBlend = 0;
        private static readonly Color DefaultColor = Color.white; // 顶点色缺省 = 白 = 完全关闭
        /// <summary>
        /// Starts at the defaults and is overwritten only by values that parse successfully in
        /// LoadCfg.
        /// </summary>
        private static int _cfgHue = DefaultHue;
        private static Color _cfgColor = DefaultColor;
        private static int _cfgBlend = DefaultBlend;  // Normal（缺省）
        private const string CfgName = "SkulCustomItems.effecthue.txt"; // 纯文本（兼容老格式：单独一个数字 = hue=X）
        /// <summary>
        /// Set on the first LoadCfg call, so the file is read once per process and edits need a
        /// restart.
        /// </summary>
        private static bool _cfgDone;
        private static FieldInfo _fEffectInfo;

        // 文本格式：hue=140 / color=1,1,1,1 / blend=0（未知键忽略；每行一项，'#' 开头为注释；改完重开游戏生效）。

        private static string DefaultCfgText()
        {
            return "# 无形之剑·改 —— 暴击刺击特效的着色参数（改完重开游戏生效）\r\n"
                + "#\r\n"
                + "# hue   色相旋转（度）。原色约 315°，60 → 约 15°（橙红）。\r\n"
                + "#       更红写 45，更橙写 75，想回原色写 0。\r\n"
                + "# color 顶点色乘算，\"r,g,b\" 或 \"r,g,b,a\"，取值 0~1。1,1,1,1 表示不过滤。\r\n"
                + "#       纯灰白的高光做色相旋转后仍是灰白（看着发粉），压绿蓝可把高光一起染暖。\r\n"
                + "# blend 混合材质：0=Normal 1=Darken 2=Lighten 3=LinearBurn 4=LinearDodge(加法，最亮最艳)\r\n"
                + "hue=" + DefaultHue + "\r\n"
                + "color=1,1,1,1\r\n"
                + "blend=" + DefaultBlend + "\r\n";
        }

        // 文件格式两种：① 键值文本（推荐） ② 老版纯数字（单独一个数字 = hue=X）。
        // 文件不存在时写出默认内容。
        private static void LoadCfg()
        {
            // The flag is set before the try block, so a failed read is not retried and the
            // defaults (or partly parsed values) remain.
            if (_cfgDone) return;
            _cfgDone = true;
            try
            {
                string path = Path.Combine(Paths.ConfigPath, CfgName);
                if (!File.Exists(path))
                {
                    // On first run it writes the default text and returns, leaving the values at
                    // the defaults that text describes.
                    File.WriteAllText(path, DefaultCfgText()); // 首次落地默认值，用户可直接编辑
                    return;
                }
                string[] lines = File.ReadAllLines(path);
                bool any = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string t = lines[i].Trim();
                    if (t.Length == 0 || t[0] == '#') continue;
                    int eq = t.IndexOf('=');
                    if (eq < 0) continue;
                    // Any line containing '=' counts, even one with an unknown key. The old
                    // numeric format is used only when no line has '='.
                    any = true;
                    string key = t.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = t.Substring(eq + 1).Trim();
                    // Hue is not range-limited; hue=400 is stored as is, and the log would show
                    // (315+400)%360 = 355.
                    if (key == "hue") { int h; if (int.TryParse(val, out h)) _cfgHue = h; }
                    else if (key == "color") { Color c; if (TryColor(val, out c)) _cfgColor = c; }
                    else if (key == "blend") { int b; if (int.TryParse(val, out b)) _cfgBlend = b < 0 ? 0 : (b > 4 ? 4 : b); }
                }
                if (!any) // 老版纯数字格式：取第一行数字即 hue
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        int h;
                        // Old format: the first line that parses as an integer becomes the hue.
                        if (int.TryParse(lines[i].Trim(), out h)) { _cfgHue = h; break; }
                    }
                }
            }
            catch (Exception e)
            {
                // Values parsed before the exception are kept.
                if (D.Once("ik_cfg_err")) D.Warn("[IK] 特效着色配置读取失败（用默认值）：" + e.Message);
            }
        }

        // "r,g,b" 或 "r,g,b,a"（浮点，InvariantCulture；取值约定 0~1；缺省 a=1）
        private static bool TryColor(string v, out Color c)
        {
            // The caller assigns only on success, so a bad color leaves _cfgColor unchanged.
            c = DefaultColor;
            string[] p = v.Split(',');
            // Fewer than three parts fails. Parts beyond the fourth are ignored, and "1,0.5,0.2"
            // gets alpha 1. Values are not clamped.
            if (p.Length < 3) return false;
            float[] f = new float[] { 1f, 1f, 1f, 1f };
            for (int i = 0; i < p.Length && i < 4; i++)
                if (!float.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f[i])) return false;
            c = new Color(f[0], f[1], f[2], f[3]);
            return true;
        }

        /// <summary>
        /// Writes the configured hue, colour and blend into the EffectInfo of every SpawnEffect in
        /// the item, inactive ones included. EffectInfo is read with "as", so it is a reference
        /// type and is changed in place.
        /// </summary>
        private static void TintEffect(Item item)
        {
            if (_fEffectInfo == null) _fEffectInfo = typeof(SpawnEffect).GetField("_info", BindingFlags.NonPublic | BindingFlags.Instance);
            if (_fEffectInfo == null) { if (_err++ < 3) D.Err("[IK] 找不到 SpawnEffect._info —— 特效不会换色"); return; }
            LoadCfg();
            SpawnEffect[] fx = item.GetComponentsInChildren<SpawnEffect>(true);
            int hit = 0;
            for (int i = 0; i < fx.Length; i++)
            {
                FX.EffectInfo info = _fEffectInfo.GetValue(fx[i]) as FX.EffectInfo;
                if (info == null) continue;
                info.hue = _cfgHue;
                info.color = _cfgColor;
                // The clamped 0–4 integer is cast directly, so it relies on the enum's declared
                // order.
                info.blend = (FX.EffectInfo.Blend)_cfgBlend;
                hit++;
            }
            if (hit == 0) { if (_err++ < 3) D.Err("[IK] 没找到刺击的 SpawnEffect（共 " + fx.Length + " 个组件）—— 特效保持原色"); return; }
            // The logged target hue uses (315 + hue) % 360; the default of 140 gives 95.
            if (D.Once("ik_tint")) D.Info("[IK] 无形之剑·改：刺击特效 hue=" + _cfgHue + "°（原色 315° → 约 " + ((315 + _cfgHue) % 360) + "°）、顶点色=(" + _cfgColor.r.ToString("0.00") + "," + _cfgColor.g.ToString("0.00") + "," + _cfgColor.b.ToString("0.00") + ")、混合=" + BlendName(_cfgBlend) + "，改写 " + hit + " 个 SpawnEffect");
        }

        /// <summary>
        /// Used only for log text; any value outside 1–4 reads as Normal.
        /// </summary>
        private static string BlendName(int b)
        {
            switch (b)
            {
                case 1: return "Darken(Min)";
                case 2: return "Lighten(Max)";
                case 3: return "LinearBurn(RevSub)";
                case 4: return "LinearDodge(Add/One/One)";
                default: return "Normal(AlphaBlend)";
            }
        }
    }
}
