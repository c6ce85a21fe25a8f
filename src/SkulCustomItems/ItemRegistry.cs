/*
 * Adds custom item entries to the game's gear resource tables through reflection on private
 * fields, and then applies each item definition to the items the game creates from those entries.
 * Init caches the field handles and indexes the definitions by KeyBase. If a resource instance
 * already exists, it calls EnsureRegistered, which appends one reference and one thumbnail per
 * accepted definition, a single time. Creation requests are paired with definitions by the Track
 * methods and consumed by the Take methods, and Apply then overwrites the name, keywords, rarity,
 * stats and abilities. A setup failure sets Disabled, which turns registration, localization,
 * tracking, pool stripping and verification into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;

namespace SkulCustomItems
{
    /// <summary>
    /// 把自定义道具注入游戏的 GearResource 表（物品列表 _items + 缩略图 _gearThumbnails），
    /// 提供本地化兜底，记录创建请求 → 定义的挂接，并把定义应用到已创建的道具上。
    /// </summary>
    internal static class ItemRegistry
    {
        /// <summary>
        /// Every reflected field here is looked up with these flags, so only non-public instance
        /// fields can be found.
        /// </summary>
        const BindingFlags NP = BindingFlags.Instance | BindingFlags.NonPublic;

        // 模板道具：复用它的预制体，数值和名字由 ItemDef 覆盖。
        const string DefaultTemplate = "BasicCarleonSword";

        /// <summary>
        /// Holds each reference that was actually injected, in injection order. StripFromPools and
        /// Verify walk it, and StripFromPools does nothing while it is empty.
        /// </summary>
        static readonly List<CustomItemReference> _refs = new List<CustomItemReference>();
        /// <summary>
        /// Keys compare case-insensitively. If two definitions share a KeyBase, the later one
        /// overwrites the earlier.
        /// </summary>
        static readonly Dictionary<string, ItemDef> _byKeyBase =
            new Dictionary<string, ItemDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by GearName. Apply uses it for the dropped sprite, and IconOf uses it for lookups.
        /// </summary>
        static readonly Dictionary<string, Sprite> _icons =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records the thumbnail built for each registered GearName, case-insensitively.
        /// </summary>
        static readonly Dictionary<string, Sprite> _thumbs =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        // Create/CreateAsync 返回的请求对象和我们的 CustomItemReference 不在一起，
        // 挂接靠这两张表记下来。
        static readonly Dictionary<GameResources.ItemRequest, ItemDef> _itemReqs =
            new Dictionary<GameResources.ItemRequest, ItemDef>();
        /// <summary>
        /// Entries are added by TrackGearRequest and removed again by TakeGearDef.
        /// </summary>
        static readonly Dictionary<GameResources.GearRequest, ItemDef> _gearReqs =
            new Dictionary<GameResources.GearRequest, ItemDef>();

        // 反射缓存
        static FieldInfo _fItems;
        static FieldInfo _fThumbs;
        static FieldInfo _fRarity;
        static FieldInfo _fGearTag;
        static FieldInfo _fGroupKeys;
        /// <summary>
        /// Unlike the five fields above, a missing _strings or _abilityAttacher does not disable
        /// anything, and each use checks these two for null.
        /// </summary>
        static FieldInfo _fStatStrings;
        static FieldInfo _fAbilityAttacher;

        /// <summary>
        /// Set by any setup failure, and nothing in this class sets it back to false.
        /// </summary>
        internal static bool Disabled;
        /// <summary>
        /// Set after the first completed injection, including one that added nothing, so later
        /// calls cannot append the entries a second time.
        /// </summary>
        static bool _injected;

        /// <summary>
        /// If GearResource.instance does not exist yet, no registration happens here, and
        /// EnsureRegistered has to be called later with the instance.
        /// </summary>
        internal static void Init()
        {
            try
            {
                _fItems = typeof(GameResources.GearResource).GetField("_items", NP);
                _fThumbs = typeof(GameResources.GearResource).GetField("_gearThumbnails", NP);
                _fRarity = typeof(Characters.Gear.Gear).GetField("_rarity", NP);
                _fGearTag = typeof(Characters.Gear.Gear).GetField("_gearTag", NP);
                _fGroupKeys = typeof(Characters.Gear.Gear).GetField("_groupItemKeys", NP);
                _fStatStrings = typeof(Characters.Stat.Values).GetField("_strings", NP);
                _fAbilityAttacher = typeof(Characters.Gear.Items.Item).GetField("_abilityAttacher", NP);

                // These five are required because EnsureRegistered and Apply use them without null
                // checks.
                if (_fItems == null || _fThumbs == null || _fRarity == null
                    || _fGearTag == null || _fGroupKeys == null)
                {
                    Disabled = true;
                    D.Err("反射字段缺失：items=" + (_fItems != null) + " thumbs=" + (_fThumbs != null)
                        + " rarity=" + (_fRarity != null) + " tag=" + (_fGearTag != null)
                        + " group=" + (_fGroupKeys != null) + " —— 全部禁用");
                    return;
                }

                // The index covers every definition, including ones that registration later skips,
                // so TryDescribe can still answer for their keys.
                foreach (var d in ItemDefs.All)
                    _byKeyBase[d.KeyBase] = d;

                // GearResource.instance 已存在时立即注册。
                var gr = GameResources.GearResource.instance;
                if (gr != null)
                    EnsureRegistered(gr);
            }
            catch (Exception e)
            {
                Disabled = true;
                D.Err("Init 失败，已禁用：" + e);
            }
        }

        // ---------------------------------------------------------------
        // 核心：在 GearResource._items 末尾注入自定义物品，并给它们预填 Sprite
        // ---------------------------------------------------------------

        internal static void EnsureRegistered(GameResources.GearResource gr)
        {
            // Repeated calls after an injection, or after a failure, return without reading or
            // writing the arrays.
            if (Disabled || _injected || gr == null) return;
            try
            {
                var items = (GameResources.ItemReference[])_fItems.GetValue(gr);
                var thumbs = (Sprite[])_fThumbs.GetValue(gr);
                // A null thumbnail array is tolerated further down, but a null item array is not.
                if (items == null)
                {
                    Disabled = true;
                    D.Err("GearResource._items 为 null —— 禁用");
                    return;
                }

                // 模板必须在游戏表里查得到
                if (FindTemplatePath(items, DefaultTemplate) == null)
                {
                    // A missing default template disables everything rather than registering
                    // entries that point at a guessed path.
                    Disabled = true;
                    D.Err("找不到模板道具 " + DefaultTemplate + " 的 Addressables path —— 禁用（不猜路径）");
                    return;
                }

                // 已存在的 gear 名（避免与别的 mod 撞名）
                var existNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects the names already in the table, both game entries and any other
                // additions. Each accepted definition is added to this set at the end of the loop,
                // so a second definition with the same GearName is skipped.
                for (int i = 0; i < items.Length; i++)
                    if (items[i] != null && !string.IsNullOrEmpty(items[i].name))
                        existNames.Add(items[i].name);

                var newRefs = new List<GameResources.ItemReference>();
                var newThumbs = new List<Sprite>();
                foreach (var def in ItemDefs.All)
                {
                    // Each definition must pass these checks in order: both keywords set, an
                    // unused name, a template path that is found, icons that build, and an unused
                    // thumbnail name. Failing any check logs it and skips only that definition.
                    if (def.Keyword1 == Characters.Gear.Synergy.Inscriptions.Inscription.Key.None ||
                        def.Keyword2 == Characters.Gear.Synergy.Inscriptions.Inscription.Key.None)
                    {
                        // 刻印为 None 会导致弹窗异常，并且无法拾取。
                        D.Err("跳过 " + def.GearName + "：刻印不能是 None（会导致弹窗异常 + 无法拾取）");
                        continue;
                    }
                    if (existNames.Contains(def.GearName))
                    {
                        D.Warn("跳过重复注册：" + def.GearName + "（已存在同名片条）");
                        continue;
                    }

                    // Example: an empty TemplateName selects BasicCarleonSword. That entry's path,
                    // matched case-insensitively, becomes the new reference's path, so the item
                    // loads the template's prefab.
                    string tpl = string.IsNullOrEmpty(def.TemplateName) ? DefaultTemplate : def.TemplateName;
                    string tplPath = FindTemplatePath(items, tpl);
                    if (tplPath == null)
                    {
                        D.Err("跳过 " + def.GearName + "：找不到模板 " + tpl + " 的 Addressables path");
                        continue;
                    }

                    Sprite spr, thumb;
                    try
                    {
                        spr = IconLibrary.GetIcon(def);
                        thumb = IconLibrary.GetThumb(def);
                    }
                    catch (Exception e)
                    {
                        D.Err("跳过 " + def.GearName + "：生成图标失败（" + e.GetType().Name + "）" + e.Message);
                        continue;
                    }
                    // Checks against the resource's own thumbnail lookup; a lookup that throws
                    // counts as absent.
                    if (ThumbExists(gr, thumb.name))
                    {
                        D.Err("Sprite 重名，跳过 " + def.GearName + "（_gearThumbnails 里已有同名 Sprite）");
                        continue;
                    }

                    // The reference and its thumbnail go into parallel lists, so their counts stay
                    // equal.
                    var refi = new CustomItemReference(def, tplPath, spr, thumb);
                    newRefs.Add(refi);
                    newThumbs.Add(thumb);
                    _refs.Add(refi);
                    _icons[def.GearName] = spr;
                    _thumbs[def.GearName] = thumb;
                    existNames.Add(def.GearName);
                }

                // Even with nothing to add, the injection is marked as done so later calls skip
                // the whole scan.
                if (newRefs.Count == 0)
                {
                    _injected = true;
                    D.Warn("没有需要注册的新道具");
                    return;
                }

                // 用新数组整体替换 _items 和 _gearThumbnails。
                var newItems = new GameResources.ItemReference[items.Length + newRefs.Count];
                // Builds new arrays instead of growing the old ones, and keeps the original order,
                // so existing indices stay the same. Example: 300 entries plus 2 new ones gives
                // 302, with the custom entries at indices 300 and 301.
                Array.Copy(items, newItems, items.Length);
                for (int i = 0; i < newRefs.Count; i++)
                    newItems[items.Length + i] = newRefs[i];
                _fItems.SetValue(gr, newItems);

                // A null thumbnail array counts as length 0, so the replacement then holds only
                // the custom sprites.
                int thumbsOld = thumbs == null ? 0 : thumbs.Length;
                var newThumbsArr = new Sprite[thumbsOld + newThumbs.Count];
                if (thumbs != null) Array.Copy(thumbs, newThumbsArr, thumbsOld);
                for (int i = 0; i < newThumbs.Count; i++)
                    newThumbsArr[thumbsOld + i] = newThumbs[i];
                _fThumbs.SetValue(gr, newThumbsArr);

                _injected = true;
                D.Info("register: items " + items.Length + " -> " + newItems.Length
                    + " | thumbs " + thumbsOld + " -> " + newThumbsArr.Length
                    + " | 模板见下方每件一行");
                for (int i = 0; i < newRefs.Count; i++)
                {
                    // Finds each definition again from the reference name with the CI- prefix
                    // removed. A failed lookup logs the default template and keepAbilities=false.
                    var d = ItemDefs.ById(StripPrefix(newRefs[i].name));
                    D.Info("  · " + newRefs[i].name
                        + " | tpl=" + ((d != null && !string.IsNullOrEmpty(d.TemplateName)) ? d.TemplateName : DefaultTemplate)
                        + " | tplPath=" + newRefs[i].path
                        + " | keepAbilities=" + (d != null && d.KeepAbilities));
                }
            }
            catch (Exception e)
            {
                // Any exception disables the registry, and the resource keeps whichever arrays
                // were last written to it.
                Disabled = true;
                D.Err("注册失败，已禁用（游戏不受影响）：" + e);
            }
        }

        /// <summary>
        /// A linear, case-insensitive search in which the first match wins. It returns null when
        /// nothing matches.
        /// </summary>
        static string FindTemplatePath(GameResources.ItemReference[] items, string gearName)
        {
            for (int i = 0; i < items.Length; i++)
            {
                var r = items[i];
                if (r != null && string.Equals(r.name, gearName, StringComparison.OrdinalIgnoreCase))
                    return r.path;
            }
            return null;
        }

        /// <summary>
        /// An exception from the lookup is treated as "no such thumbnail".
        /// </summary>
        static bool ThumbExists(GameResources.GearResource gr, string spriteName)
        {
            try { return gr.GetGearThumbnail(spriteName) != null; }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // 本地化兜底：key 形如 item/CI-天狼鹰眼章节件/name
        // 拆成 base/part，base 命中才接管
        // ---------------------------------------------------------------
        internal static bool TryDescribe(string key, out string text)
        {
            // Example: for "item/CI-Foo/name" the last slash is at index 11, so "item/CI-Foo" is
            // looked up and the part "name" returns DisplayName. This means KeyBase must include
            // the item/ prefix.
            text = null;
            if (Disabled || string.IsNullOrEmpty(key) || key.Length < 8) return false;
            if (!key.StartsWith("item/", StringComparison.Ordinal)) return false;
            int slash = key.LastIndexOf('/');
            // A last slash at index 4 means there is no part segment, and one at index 5 means the
            // base segment is empty. A trailing slash leaves the part empty. All three fall
            // through to normal localization.
            if (slash <= 5 || slash == key.Length - 1) return false;

            ItemDef def;
            if (!_byKeyBase.TryGetValue(key.Substring(0, slash), out def)) return false;

            string part = key.Substring(slash + 1);
            if (part.Equals("name", StringComparison.OrdinalIgnoreCase)) { text = def.DisplayName; return true; }
            if (part.Equals("desc", StringComparison.OrdinalIgnoreCase)) { text = def.Desc; return true; }
            if (part.Equals("flavor", StringComparison.OrdinalIgnoreCase)) { text = def.Flavor; return true; }
            // A base that matches with any other part returns false, so normal localization
            // handles those keys.
            return false;
        }

        // ---------------------------------------------------------------
        // 挂接：记下 request → def
        // ---------------------------------------------------------------

        internal static Sprite IconOf(string gearName)
        {
            // A null name returns null instead of querying the dictionary.
            Sprite s;
            return gearName != null && _icons.TryGetValue(gearName, out s) ? s : null;
        }

        /// <summary>
        /// Only references that are CustomItemReference and carry a definition are recorded, so
        /// ordinary items never get a mapping. A repeated request overwrites its previous entry.
        /// </summary>
        internal static void TrackItemRequest(GameResources.ItemRequest req, GameResources.ItemReference refi)
        {
            if (req == null || Disabled) return;
            var cr = refi as CustomItemReference;
            if (cr != null && cr.Def != null) _itemReqs[req] = cr.Def;
        }

        /// <summary>
        /// Same pairing as for item requests, but for the gear request path.
        /// </summary>
        internal static void TrackGearRequest(GameResources.GearRequest req, GameResources.GearReference refi)
        {
            if (req == null || Disabled) return;
            var cr = refi as CustomItemReference;
            if (cr != null && cr.Def != null) _gearReqs[req] = cr.Def;
        }

        /// <summary>
        /// Each lookup is single-use: the entry is removed when it is read, so a second call for
        /// the same request returns false.
        /// </summary>
        internal static bool TakeItemDef(GameResources.ItemRequest req, out ItemDef def)
        {
            def = null;
            if (req == null) return false;
            if (!_itemReqs.TryGetValue(req, out def)) return false;
            _itemReqs.Remove(req);
            return def != null;
        }

        /// <summary>
        /// Same single-use removal as TakeItemDef, for gear requests.
        /// </summary>
        internal static bool TakeGearDef(GameResources.GearRequest req, out ItemDef def)
        {
            def = null;
            if (req == null) return false;
            if (!_gearReqs.TryGetValue(req, out def)) return false;
            _gearReqs.Remove(req);
            return def != null;
        }

        // ---------------------------------------------------------------
        // 把定义应用到一件已创建好的 Gear
        // ---------------------------------------------------------------

        internal static void Apply(Characters.Gear.Items.Item item, ItemDef def)
        {
            // Apply does nothing for a null item or definition. Any exception in the body is
            // logged and stops the remaining steps.
            if (item == null || def == null) return;
            try
            {
                // Sets the name first, because the icon lookup here and NormalizeFixedKeywords
                // later both find the definition through it.
                item.name = def.GearName;

                if (def.RandomKeywords) RollRandomKeywords(item);
                else { item.keyword1 = def.Keyword1; item.keyword2 = def.Keyword2; }

                Sprite s;
                // Bonus keywords become an empty array, not null.
                item.bonusKeyword = new Characters.Gear.Items.Item.BonusKeyword[0];

                // 掉在地上的 icon
                if (_icons.TryGetValue(def.GearName, out s) && s != null
                    && item.dropped != null && item.dropped.spriteRenderer != null)
                    item.dropped.spriteRenderer.sprite = s;
                // Rarity and tag are private fields on Gear, so they are written through the
                // cached handles.
                _fRarity.SetValue(item, def.Rarity);
                _fGearTag.SetValue(item, Characters.Gear.Gear.Tag.None);

                // Group keys are replaced with an empty array.
                _fGroupKeys.SetValue(item, new string[0]);

                // 基础属性：用定义里的数值替换模板的属性
                if (item.stat == null) D.Err(def.GearName + " 的 stat 为 null（模板缺 _stat），属性未生效");
                else
                {
                    // Each item gets a Clone of every definition value rather than the
                    // definition's own instances. Empty Stats leaves the item with no values.
                    var vs = new Characters.Stat.Value[def.Stats.Length];
                    for (int k = 0; k < vs.Length; k++) vs[k] = def.Stats[k].Clone();
                    item.stat.values = vs;
                    // Resets the private _strings field after the values change, and ignores any
                    // failure to do so.
                    try { if (_fStatStrings != null) _fStatStrings.SetValue(item.stat, null); }
                    catch { }
                }

                // With KeepAbilities the template's abilities are left as they are, and only a
                // missing attacher is logged. Otherwise the attacher's components are emptied.
                if (def.KeepAbilities)
                {
                    if ((_fAbilityAttacher == null ? null : _fAbilityAttacher.GetValue(item)) == null)
                        D.Err(def.GearName + " 的 _abilityAttacher 为 null（Item.OnDestroy 会 NRE）");
                }
                else NeutralizeAbilities(item);

                // PostProcess runs last, so it sees every earlier change and can override it. Its
                // exceptions are logged on their own and do not reach the outer catch.
                if (def.PostProcess != null)
                {
                    try { def.PostProcess(item); }
                    catch (Exception e) { D.Err("PostProcess 失败(" + def.GearName + ")：" + e); }
                }

                if (D.DiagOn) D.Info("drop: name=" + item.name + " applied=True rarity="
                    + def.Rarity + " stats=" + def.Stats.Length + " kw=" + def.Keyword1 + "/" + def.Keyword2);
            }
            catch (Exception e) { D.Err("Apply 失败(" + (def == null ? "?" : def.GearName) + ")：" + e); }
        }

        /// <summary>
        /// Draws from every inscription key except the ones removed below. Example: with N
        /// candidates, keyword1 comes from N choices, is removed, and keyword2 comes from the
        /// remaining N-1, so the two always differ.
        /// </summary>
        static void RollRandomKeywords(Characters.Gear.Items.Item item)
        {
            var ks = new List<Characters.Gear.Synergy.Inscriptions.Inscription.Key>(
                Characters.Gear.Synergy.Inscriptions.Inscription.keys);
            ks.Remove(Characters.Gear.Synergy.Inscriptions.Inscription.Key.None);
            ks.Remove(Characters.Gear.Synergy.Inscriptions.Inscription.Key.Basis_Empower);
            ks.Remove(Characters.Gear.Synergy.Inscriptions.Inscription.Key.HandBehemoth_Liger_1);
            ks.Remove(Characters.Gear.Synergy.Inscriptions.Inscription.Key.HeadAmmut_3);
            ks.Remove(Characters.Gear.Synergy.Inscriptions.Inscription.Key.NPC_HyperionChair);
            // 未拥有 Mythology DLC 时不掷出它的刻印
            if (!MythologyDlcOwned()) ks.Remove(
                Characters.Gear.Synergy.Inscriptions.Inscription.Key.Mythology_Rathalos_2);

            // Random.Range with integer bounds excludes the maximum, so the index stays within the
            // list.
            item.keyword1 = ks[UnityEngine.Random.Range(0, ks.Count)];
            ks.Remove(item.keyword1);
            item.keyword2 = ks[UnityEngine.Random.Range(0, ks.Count)];
            if (D.DiagOn) D.Info("随机刻印：" + item.keyword1 + " / " + item.keyword2);
        }

        /// <summary>
        /// Walks PlatformManager.Instance.platform.dlcManager.mythologyPack.owned by name. A
        /// missing type, a thrown exception or a non-bool result all return true, so the key is
        /// removed only when ownership reads false.
        /// </summary>
        static bool MythologyDlcOwned()
        {
            try
            {
                // 按名反射查找 PlatformManager
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                Type pm = null;
                for (int i = 0; i < asms.Length && pm == null; i++)
                    pm = asms[i].GetType("Platforms.PlatformManager");
                if (pm == null) return true;                         // 读不到时按已拥有（不删）
                var inst = pm.GetProperty("Instance").GetValue(null);
                var plat = inst.GetType().GetProperty("platform").GetValue(inst, null);
                var dlc = plat.GetType().GetProperty("dlcManager").GetValue(plat, null);
                var pack = dlc.GetType().GetProperty("mythologyPack").GetValue(dlc, null);
                object owned = pack.GetType().GetProperty("owned").GetValue(pack, null);
                return owned is bool ? (bool)owned : true;
            }
            catch { return true; }
        }

        // 清空模板的能力组件数组 _components。
        static void NeutralizeAbilities(Characters.Gear.Items.Item item)
        {
            // If the attacher field could not be resolved in Init, the template's abilities are
            // left in place with no log.
            if (_fAbilityAttacher == null) return;
            object attacher = _fAbilityAttacher.GetValue(item);
            if (attacher == null)
            {
                D.Err("模板的 _abilityAttacher 为 null（Item.OnDestroy 会 NRE）—— 请换模板");
                return;
            }
            // Searches base types as well, since the field may be declared above the attacher's
            // runtime type.
            var fComp = FindFieldInHierarchy(attacher.GetType(), "_components");
            if (fComp == null)
            {
                D.Warn("AbilityAttacher 的 _components 字段找不到，模板能力可能被带进来");
                return;
            }
            // 换成一个空数组实例（不为 null）
            var empty = Array.CreateInstance(fComp.FieldType.GetElementType(), 0);
            // The empty array uses the field's element type, so code that reads it finds zero
            // components rather than null.
            fComp.SetValue(attacher, empty);
        }

        /// <summary>
        /// Walks from t up to, but not including, object, and returns the first non-public instance
        /// field with this name.
        /// </summary>
        static FieldInfo FindFieldInHierarchy(Type t, string name)
        {
            while (t != null && t != typeof(object))
            {
                var f = t.GetField(name, NP);
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }

        // ---------------------------------------------------------------
        // NaturalDrop=false：从 GearManager 的掉率池里剔除自定义条目
        // ---------------------------------------------------------------
        internal static void StripFromPools(Services.GearManager gm)
        {
            // Runs only when something was injected and NaturalDrop is not true; a null
            // NaturalDrop setting also strips the entries.
            if (Disabled || _refs.Count == 0) return;
            if (Plugin.NaturalDrop != null && Plugin.NaturalDrop.Value) return;
            try
            {
                if (gm == null) return;
                var fItems = typeof(Services.GearManager).GetField("_items", NP);
                if (fItems == null) { D.Warn("GearManager._items 字段找不到，无法剔除掉率池"); return; }
                var arrayEntry = fItems.GetValue(gm); // GearArray<ItemReference>

                // 改的是 GearManager 自己那份 GearArray.Array（按品质分组的数组）。
                var arrays = (GameResources.ItemReference[][])arrayEntry.GetType().GetProperty("Array").GetValue(arrayEntry);
                int removed = 0;

                // arrays is the manager's own outer array, so replacing its elements changes the
                // pools directly without a SetValue. Null buckets are skipped.
                for (int i = 0; i < arrays.Length; i++)
                {
                    if (arrays[i] == null) continue;
                    int before = arrays[i].Length;
                    // The filter keeps order. Example: [A, Custom, B] becomes [A, B], and removed
                    // grows by 1.
                    arrays[i] = System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Where(arrays[i], x => !(x is CustomItemReference)));
                    removed += before - arrays[i].Length;
                }

                D.Info("NaturalDrop=false：已从掉率池剔除 " + removed + " 条");
            }
            catch (Exception e)
            {
                D.Warn("剔除掉率池失败：" + e.Message);
            }
        }

        // ---------------------------------------------------------------
        // 核查：反射结果是否真的落地
        // ---------------------------------------------------------------
        internal static void Verify(Services.GearManager gm)
        {
            // Only logs findings and changes nothing. byName requires the lookup to return this
            // exact instance, so a different entry with the same name reports false.
            if (Disabled) return;
            try
            {
                var gr = GameResources.GearResource.instance;
                if (gr == null) return;
                for (int i = 0; i < _refs.Count; i++)
                {
                    var r = _refs[i];
                    GameResources.ItemReference hit;
                    bool byName = gr.TryGetItemReferenceByName(r.name, out hit) && object.ReferenceEquals(hit, r);
                    bool thumb = gr.GetGearThumbnail(r.name) != null;
                    D.Info("verify " + r.name + ": byName=" + byName + " | thumb=" + thumb
                        + (byName && thumb ? "  OK" : "  ← 注册失败"));
                }
                if (gm != null)
                {
                    var f = typeof(Services.GearManager).GetField("_items", NP);
                    if (f == null) { D.Warn("GearManager._items 字段找不到"); return; }
                    var arr = f.GetValue(gm);
                    var arrays = (GameResources.ItemReference[][])arr.GetType().GetProperty("Array").GetValue(arr);
                    var sb = new System.Text.StringBuilder("pool:");
                    for (int i = 0; i < arrays.Length; i++)
                    {
                        int n = arrays[i] == null ? 0 : arrays[i].Length;
                        int own = 0;
                        if (arrays[i] != null)
                            for (int j = 0; j < arrays[i].Length; j++)
                                if (arrays[i][j] is CustomItemReference) own++;
                        // Each index is cast to Rarity for its label, so the outer array is read
                        // as one bucket per rarity value, in index order.
                        sb.Append(' ').Append((Rarity)i).Append('=').Append(n)
                          .Append("(自定").Append(own).Append(')');
                    }
                    D.Info(sb.ToString());
                }
            }
            catch (Exception e) { D.Warn("Verify 失败：" + e.Message); }
        }

        // ---------------------------------------------------------------
        // 兜底：固定刻印的自定义道具若刻印与定义不符，纠正回定义值
        // ---------------------------------------------------------------
        internal static bool NormalizeFixedKeywords(Characters.Player.ItemInventory inv)
        {
            // Returns true if any item's keywords were changed. Definitions with random keywords
            // are skipped, since their pairs are rolled per item.
            if (inv == null || inv.items == null) return false;
            bool any = false;
            var items = inv.items;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it == null) continue;
                // Items whose name, minus the CI- prefix, yields no definition are left alone.
                var def = ItemDefs.ById(StripPrefix(it.name));
                if (def == null || def.RandomKeywords) continue;
                if (it.keyword1 != def.Keyword1 || it.keyword2 != def.Keyword2)
                {
                    var was1 = it.keyword1; var was2 = it.keyword2;
                    it.keyword1 = def.Keyword1; it.keyword2 = def.Keyword2;
                    any = true;
                    D.Info("纠正刻印：" + it.name + " " + was1 + "/" + was2
                        + " → " + def.Keyword1 + "/" + def.Keyword2);
                }
            }
            return any;
        }

        /// <summary>
        /// Example: "CI-Foo" becomes "Foo". The match is case-sensitive, and null or empty input is
        /// returned unchanged.
        /// </summary>
        static string StripPrefix(string gearName)
        {
            if (string.IsNullOrEmpty(gearName)) return gearName;
            return gearName.StartsWith("CI-", StringComparison.Ordinal)
                ? gearName.Substring("CI-".Length) : gearName;
        }
    }
}
