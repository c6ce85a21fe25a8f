/*
 * Hooks the game's gear setup, item drops, save/load and localization lookups so they pass through
 * ItemRegistry and SlimeChestCopy, and adds page flipping to the inventory panel and the
 * item-select popup. Inventory paging keeps one PageState per Panel. OnEnable resets it and
 * snapshots the cells' navigation, Update reads page input and calls Flip, and Flip stores the new
 * page before calling UpdateGearInfo. The postfix on UpdateGearInfo then has RenderPage redraw the
 * nine cells for any page past the first. OnDisable writes the snapshot navigation back, and the
 * popup's paging is handed entirely to SelPaging.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Services;
using GameResources;
using Level;
using Singletons;
using Characters;
using Characters.Gear;
using Characters.Gear.Items;
using UI.Inventory;
using BepInEx.Configuration;

namespace SkulCustomItems.Patches
{
    // GearManager.Initialize — keep our items out of the pools, then check them
    [HarmonyPatch(typeof(GearManager), "Initialize", new Type[] { })]
    static class Patch_GearManager_Initialize
    {
        // Runs after the original Initialize has built the pools. Stripping comes first, so Verify
        // runs against the already-stripped pools.
        [HarmonyPostfix]
        static void Postfix(GearManager __instance)
        {
            ItemRegistry.StripFromPools(__instance);
            ItemRegistry.Verify(__instance);
        }
    }

    // GearResource.Initialize — register our items first
    [HarmonyPatch(typeof(GearResource), "Initialize", new Type[] { })]
    static class Patch_GearResource_Initialize
    {
        // Runs before the original Initialize body on every call, so registration always happens
        // ahead of it.
        [HarmonyPrefix]
        static void Prefix(GearResource __instance)
        {
            ItemRegistry.EnsureRegistered(__instance);
        }
    }

    // LevelManager.Save — notify the slime chest item
    [HarmonyPatch(typeof(Level.LevelManager), "Save")]
    static class Patch_LevelManager_Save
    {
        /// <summary>
        /// Takes no parameters and fires after every Save returns, whatever was saved.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix()
        {
            SlimeChestCopy.OnGameSaved();
        }
    }

    // LevelManager.LoadFromSave — refresh after a resume
    [HarmonyPatch(typeof(Level.LevelManager), "LoadFromSave")]
    static class Patch_LevelManager_LoadFromSave
    {
        /// <summary>
        /// Fires after LoadFromSave returns, so the loaded state is already in place when
        /// OnGameLoaded runs.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix()
        {
            SlimeChestCopy.OnGameLoaded();
        }
    }

    // LevelManager.DropItem / DropGear — apply our item definitions to dropped items
    [HarmonyPatch]
    static class Patch_LevelManager_Drop
    {
        /// <summary>
        /// __result is the Item the original DropItem returned. When TakeItemDef yields no
        /// definition for this request, the drop stays as the game made it. Exceptions are logged
        /// rather than rethrown, so the drop still reaches its caller.
        /// </summary>
        [HarmonyPatch(typeof(LevelManager), "DropItem", new Type[] { typeof(ItemRequest), typeof(Vector3) })]
        [HarmonyPostfix]
        static void Postfix_Item(ItemRequest gearRequest, Item __result)
        {
            try
            {
                if (!ItemRegistry.TakeItemDef(gearRequest, out ItemDef def)) return;
                ItemRegistry.Apply(__result, def);
            }
            catch (Exception e) { D.Err("DropItem 后处理失败：" + e); }
        }

        /// <summary>
        /// DropGear returns the base Gear type, so the result is cast to Item. Anything else,
        /// including null, is logged by type name and left unchanged.
        /// </summary>
        [HarmonyPatch(typeof(LevelManager), "DropGear", new Type[] { typeof(GearRequest), typeof(Vector3) })]
        [HarmonyPostfix]
        static void Postfix_Gear(GearRequest gearRequest, Gear __result)
        {
            try
            {
                if (!ItemRegistry.TakeGearDef(gearRequest, out ItemDef def)) return;
                Item item = __result as Item;
                if (item == null)
                {
                    D.Err("DropGear 返回的不是 Item（"
                          + (__result == null ? "null" : __result.GetType().Name) + "），跳过");
                    return;
                }
                ItemRegistry.Apply(item, def);
            }
            catch (Exception e) { D.Err("DropGear 后处理失败：" + e); }
        }

    }

    // Localization.GetLocalizedString — serve our gear/item tooltip text;
    // keys we don't describe go to the original method.
    [HarmonyPatch(typeof(Localization), "GetLocalizedString", new Type[] { typeof(string) })]
    static class Patch_Localization
    {
        // Returning false skips the original lookup and hands back __result. Returning true lets
        // the game resolve keys TryDescribe does not know.
        [HarmonyPrefix]
        static bool Prefix(string key, ref string __result)
        {
            if (!ItemRegistry.TryDescribe(key, out string text)) return true;
            __result = text;
            return false;
        }
    }

    // ---------------------------------------------------------------------
    //  背包翻页（翻页键可配置 · 可选鼠标滚轮）
    //
    //  每页 9 格 · 第 n 页显示 items[n*9 .. n*9+8] · 只改显示与导航，不重排背包。
    //  第 1 页保持原版；其余页在 UpdateGearInfo 之后重绘格子与邻格。
    //  非第 1 页的丢弃走 Inventory.Discard(i) · 再 Trim · 回到第 1 页。
    //  面板关闭或回到第 1 页时，把打开时快照的导航原样写回。
    // ---------------------------------------------------------------------

    // 每个 Panel 一份状态（ConditionalWeakTable · 不随 MonoBehaviour 销毁泄漏）
    internal static class Paging
    {
        /// <summary>
        /// page is zero-based, and page 0 is the game's own first page. navs holds each cell's
        /// navigation as captured by Snapshot, and navSaved blocks a second capture until OnEnable
        /// clears it.
        /// </summary>
        internal sealed class PageState
        {
            internal int page;
            internal bool navSaved;
            internal UnityEngine.UI.Navigation[] navs;
        }

        /// <summary>
        /// Comma-separated key names read through Parse. A null entry counts as no keys, and a null
        /// ByWheel turns wheel paging off.
        /// </summary>
        internal static ConfigEntry<string> PrevKey;
        internal static ConfigEntry<string> NextKey;
        internal static ConfigEntry<bool> ByWheel;

        /// <summary>
        /// Slots per page. RenderPage, CellAt and RowWrap also treat the cells as a 3×3 grid, so
        /// the two must agree.
        /// </summary>
        const int PageSize = 9;

        /// <summary>
        /// Panels are held weakly, so a destroyed panel's state can be collected with it. Of
        /// creates a fresh state (page 0, nothing saved) the first time a panel is seen.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UI.Inventory.Panel, PageState> _pages =
            new System.Runtime.CompilerServices.ConditionalWeakTable<UI.Inventory.Panel, PageState>();

        // 翻页键按配置解析 · 缓存 · 配置值变则重解析
        static string _ckPrev, _ckNext;
        /// <summary>
        /// Start empty, so no key flips a page before Parse fills them. _ckPrev and _ckNext hold
        /// the config text each array was built from.
        /// </summary>
        static KeyCode[] _kPrev = new KeyCode[0], _kNext = new KeyCode[0];

        internal static PageState Of(UI.Inventory.Panel p) { return _pages.GetOrCreateValue(p); }

        /// <summary>
        /// Ceiling of (last occupied index + 1) / 9, never below 1. A last index of 10 gives (11 +
        /// 8) / 9 = 2 pages. An empty or null inventory gives (0 + 8) / 9 = 0, which is raised to
        /// 1.
        /// </summary>
        internal static int PageCount(Characters.Player.ItemInventory inv)
        {
            int n = (LastNonNull(inv) + 1 + PageSize - 1) / PageSize;
            return n < 1 ? 1 : n;
        }

        /// <summary>
        /// Index of the last non-null slot, or -1 when the inventory, its list or every slot is
        /// empty. Null gaps before that slot still count toward the page count.
        /// </summary>
        internal static int LastNonNull(Characters.Player.ItemInventory inv)
        {
            int last = -1;
            if (inv != null && inv.items != null)
                for (int i = 0; i < inv.items.Count; i++)
                    if (inv.items[i] != null) last = i;
            return last;
        }

        /// <summary>
        /// Reparses only when the config text differs from the cached text, so an unknown name is
        /// warned about once per change rather than every frame. Example: "PageUp, q" gives
        /// [PageUp, Q], since names match case-insensitively. Blank parts are skipped and
        /// KeyCode.None is never kept. The cache starts null, so the first call parses even an
        /// empty value.
        /// </summary>
        static KeyCode[] Parse(ConfigEntry<string> e, ref string cache, ref KeyCode[] dst)
        {
            string s = e == null ? "" : e.Value;
            if (s == null) s = "";
            if (s == cache) return dst;
            cache = s;
            var list = new System.Collections.Generic.List<KeyCode>();
            foreach (string part in s.Split(','))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                KeyCode k;
                if (Enum.TryParse(t, true, out k) && k != KeyCode.None) list.Add(k);
                else D.Warn("翻页键无法识别：" + t);
            }
            dst = list.ToArray();
            return dst;
        }

        // 本帧的翻页意图 · 0=无 / +1 下一页 / -1 上一页
        internal static int ReadInput()
        {
            // Both entries are checked every frame, so an edited key binding takes effect on the
            // next frame.
            KeyCode[] prev = Parse(PrevKey, ref _ckPrev, ref _kPrev);
            KeyCode[] next = Parse(NextKey, ref _ckNext, ref _kNext);
            bool p = AnyDown(prev);
            bool n = AnyDown(next);
            // Wheel movement within ±0.01 counts as none. Wheel and keys feed the same two flags.
            if (ByWheel != null && ByWheel.Value)
            {
                float dy = UnityEngine.Input.mouseScrollDelta.y;
                if      (dy >  0.01f) p = true;   // 上推 = 前一页
                else if (dy < -0.01f) n = true;   // 下推 = 后一页
            }
            // Opposite requests in one frame cancel out. Both prev and next, or neither, gives 0.
            if (p == n) return 0;
            return n ? 1 : -1;
        }

        /// <summary>
        /// GetKeyDown is true only on the frame a key goes down, so holding a key flips just once.
        /// </summary>
        static bool AnyDown(KeyCode[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
                if (UnityEngine.Input.GetKeyDown(keys[i])) return true;
            return false;
        }

        // ------------------------------------------------------------------
        //  反射（Panel 的私有字段 / 方法）
        // ------------------------------------------------------------------
        static System.Reflection.FieldInfo  _fItems;
        static System.Reflection.FieldInfo  _fOption;
        static System.Reflection.FieldInfo  _fDiscard;
        static System.Reflection.FieldInfo  _fSwap;
        static System.Reflection.MethodInfo _mClear;
        static bool _reflReady;

        /// <summary>
        /// NonPublic is included because the Panel fields and ClearOption are reached as private
        /// members.
        /// </summary>
        static System.Reflection.BindingFlags Flg()
        {
            return System.Reflection.BindingFlags.Instance
                 | System.Reflection.BindingFlags.Public
                 | System.Reflection.BindingFlags.NonPublic;
        }

        /// <summary>
        /// Caches the five members once all are found. While any is missing, the lookup and the
        /// error log repeat on each call. Option, SetDiscard, SetSwap and ClearOption use the
        /// cached members directly.
        /// </summary>
        static void EnsureRefl()
        {
            if (_reflReady) return;
            Type t = typeof(UI.Inventory.Panel);
            _fItems   = t.GetField("_items",      Flg());
            _fOption  = t.GetField("_gearOption", Flg());
            _fDiscard = t.GetField("_discardGear", Flg());
            _fSwap    = t.GetField("_swapSkill",   Flg());
            _mClear   = t.GetMethod("ClearOption", Flg());
            _reflReady = _fItems != null && _fOption != null && _fDiscard != null
                      && _fSwap != null && _mClear != null;
            if (!_reflReady)
                D.Err("背包翻页反射失败（_items=" + (_fItems != null) + " _gearOption=" + (_fOption != null)
                      + " _discardGear=" + (_fDiscard != null) + " _swapSkill=" + (_fSwap != null)
                      + " ClearOption=" + (_mClear != null) + "）—— 翻页不会生效");
        }

        /// <summary>
        /// Returns the panel's own cell array, so icon and navigation changes apply to the live
        /// cells. Returns null when _items was not found.
        /// </summary>
        internal static GearElement[] Cells(UI.Inventory.Panel p)
        {
            EnsureRefl();
            return _fItems == null ? null : (GearElement[])_fItems.GetValue(p);
        }
        static GearOption  Option(UI.Inventory.Panel p) { return (GearOption)_fOption.GetValue(p); }
        static void SetDiscard(UI.Inventory.Panel p, System.Action a) { _fDiscard.SetValue(p, a); }
        static void SetSwap   (UI.Inventory.Panel p, System.Action a) { _fSwap.SetValue(p, a); }
        static void ClearOption(UI.Inventory.Panel p) { _mClear.Invoke(p, null); }

        // ------------------------------------------------------------------
        //  导航快照 / 还原
        // ------------------------------------------------------------------
        internal static void Snapshot(UI.Inventory.Panel p)
        {
            EnsureRefl();
            GearElement[] cells = Cells(p);
            // Panels with fewer than two cells are never paged, and Flip applies the same check.
            if (cells == null || cells.Length < 2) return;
            PageState st = Of(p);
            // Only the first call after OnEnable records anything. The stored navigation is
            // therefore the one present right after the panel opened, not one RenderPage wrote
            // later.
            if (st.navSaved) return;
            st.navs = new UnityEngine.UI.Navigation[cells.Length];
            // Navigation is a struct, so each entry is copied by value and later edits to a cell
            // do not alter the snapshot.
            for (int i = 0; i < cells.Length; i++) st.navs[i] = cells[i].navigation;
            st.navSaved = true;
        }

        static void RestoreNavs(UI.Inventory.Panel p)
        {
            RestoreNavsInternal(p);
        }

        internal static void RestoreNavsInternal(UI.Inventory.Panel p)
        {
            PageState st = Of(p);
            GearElement[] cells = Cells(p);
            // There is nothing to restore until Snapshot has run. The loop stops at the shorter
            // array if the cell count differs.
            if (st.navs == null || cells == null) return;
            for (int i = 0; i < cells.Length && i < st.navs.Length; i++)
                cells[i].navigation = st.navs[i];
        }

        // ------------------------------------------------------------------
        //  核心：切页
        // ------------------------------------------------------------------
        internal static void Flip(UI.Inventory.Panel p, int page)
        {
            PageState st = Of(p);
            GearElement[] cells = Cells(p);
            if (cells == null || cells.Length < 2) return;

            Characters.Player.ItemInventory inv = Inventory();
            // The requested page is clamped to 0..count-1. With a last occupied index of 13 (2
            // pages), a request for page 5 lands on 1 and a request for -1 lands on 0. A null
            // inventory yields one page, so code past this point reaches page > 0 only with a
            // non-null inventory.
            int n = PageCount(inv);
            if (page < 0) page = 0;
            if (page > n - 1) page = n - 1;
            // Nothing happens when the clamped page is already showing, such as pressing next on
            // the last page.
            if (page == st.page) return;

            // The page must be stored before UpdateGearInfo, because that call's postfix reads it
            // to decide whether RenderPage redraws.
            st.page = page;
            if (page == 0) RestoreNavs(p);          // 先把引擎的导航写回

            p.UpdateGearInfo();                      // 重绘（非第 1 页由后缀接管）

            if (page > 0 && inv != null && inv.items != null)
            {
                // Counts occupied slots from this page's start to the end of the list, later pages
                // included. The count is used only for the log line.
                int cnt = 0;
                for (int i = page * PageSize; i < inv.items.Count; i++) if (inv.items[i] != null) cnt++;
                D.Info("翻到第 " + (page + 1) + " 页：槽 " + inv.items.Count + " / 本页 " + cnt + " 件 / 共 " + n + " 页");
            }

            // 把光标落到本页第一个有货的格上 · 无货则落到最后一格
            if (EventSystem.current != null)
            {
                // On page 0 the search is skipped, so the last cell is selected. Example: on page
                // 1, with slot 9 empty and slot 10 holding an item, cells[1] is chosen.
                GearElement target = null;
                if (page > 0)
                {
                    int baseI = page * PageSize;
                    for (int i = 0; i < cells.Length; i++)
                        if (baseI + i < inv.items.Count && inv.items[baseI + i] != null) { target = cells[i]; break; }
                }
                if (target == null) target = cells[cells.Length - 1];
                EventSystem.current.SetSelectedGameObject(target.gameObject);
                if (target.onSelected != null) target.onSelected();   // 让菜单直接显示目标格的说明
            }
        }

        // ------------------------------------------------------------------
        //  渲染本页（9 格换成本页槽位的内容 + 操作面板）
        // ------------------------------------------------------------------
        internal static void RenderPage(UI.Inventory.Panel p)
        {
            EnsureRefl();
            PageState st = Of(p);
            GearElement[] cells = Cells(p);
            Characters.Player.ItemInventory inv = Inventory();
            // Without cells or an inventory, the cells keep whatever the original UpdateGearInfo
            // drew.
            if (cells == null || inv == null || inv.items == null) return;

            int baseI = st.page * PageSize;
            int total = inv.items.Count;

            // live[k] is true when cell k's slot on this page holds an item, and it drives the
            // neighbour wiring below. On page 1, cell 0 maps to slot 9 and cell 8 to slot 17.
            bool[] live = new bool[cells.Length];
            for (int k = 0; k < cells.Length; k++)
                live[k] = baseI + k < total && inv.items[baseI + k] != null;

            // 已持物品名快照（套装判定用）
            string[] keys = new string[total];
            // keys is filled densely with the names of every held item across all pages, and only
            // its first count entries are valid.
            int count = 0;
            for (int k = 0; k < total; k++) { if (inv.items[k] != null) keys[count++] = inv.items[k].name; }

            for (int k = 0; k < cells.Length; k++)
            {
                GearElement cell = cells[k];
                int idx = baseI + k;
                Item item = idx < total ? inv.items[idx] : null;

                // An empty slot's cell is deactivated, and selecting it only clears the option
                // panel.
                if (item == null)
                {
                    cell.Deactivate();
                    cell.onSelected = delegate { ClearOption(p); };
                    continue;
                }

                cell.SetIcon(item.icon);

                // isSet becomes true when any of the item's setItemKeys matches, ignoring case,
                // the name of any held item. An exception while checking leaves it false.
                bool isSet = false;
                try
                {
                    string[] pk = item.setItemKeys;
                    if (pk != null)
                    {
                        for (int w = 0; w < pk.Length && !isSet; w++)
                            for (int m = 0; m < count; m++)
                                if (string.Equals(pk[w], keys[m], StringComparison.OrdinalIgnoreCase)) { isSet = true; break; }
                    }
                }
                catch { }

                // Set visuals are applied only when the item supplies them, and a failure just
                // skips them.
                if (isSet)
                {
                    try
                    {
                        if (item.setItemImage != null)    cell.SetSetImage(item.setItemImage);
                        if (item.setItemAnimator != null) cell.SetSetAnimator(item.setItemAnimator);
                    }
                    catch { }
                }
                else cell.DisableSetEffect();

                // Per-iteration copies, so each cell's handler keeps its own slot index and item.
                int captured = idx;
                Item capturedItem = item;
                // Selecting a cell shows its item in the option panel and replaces the panel's
                // discard action with one bound to this slot. The swap action is cleared.
                cell.onSelected = delegate
                {
                    try
                    {
                        GearOption option = Option(p);
                        option.gameObject.SetActive(true);
                        option.Set(capturedItem);

                        // 丢弃光标指着的那格 · 再 Trim · 弹回第 1 页
                        SetDiscard(p, delegate
                        {
                            try
                            {
                                if (!inv.Discard(captured)) return;   // 返回 false 不能当成功
                                // After a successful discard, Trim runs and Flip(p, 0) restores
                                // the snapshot navigation and redraws the first page through the
                                // original method. inv here is the inventory fetched when this
                                // page was rendered.
                                inv.Trim();
                                Flip(p, 0);
                            }
                            catch (Exception ex) { D.Err("第 2 页丢弃失败：" + ex); }
                        });
                        SetSwap(p, null);   // 本页不提供替换
                    }
                    catch (Exception ex) { D.Err("第 2 页选中失败：" + ex); }
                };
            }

            // 邻格：
            //   · 空货格 → 四个方向都指向本页第一格有货的格（本页全空则不动）
            //   · 有货格 → 3×3 网格 · 上下找同列 · 左右在行内绕行 · 找不到就指向自己
            int anchor = -1;
            // anchor is the first live cell on this page, or -1 for an empty page. In that case
            // the empty cells keep their current navigation.
            for (int k = 0; k < cells.Length; k++) if (live[k]) { anchor = k; break; }

            for (int k = 0; k < cells.Length; k++)
            {
                if (!live[k])
                {
                    if (anchor >= 0)
                        cells[k].navigation = new UnityEngine.UI.Navigation
                        {
                            mode = UnityEngine.UI.Navigation.Mode.Explicit,
                            selectOnUp = cells[anchor], selectOnDown = cells[anchor],
                            selectOnLeft = cells[anchor], selectOnRight = cells[anchor]
                        };
                    continue;
                }
                GearElement cell = cells[k];
                // Cell k sits at row k/3, col k%3, so cell 5 is row 1, col 2. Up and down go
                // straight to the same column, falling back to the cell itself at grid edges or
                // empty cells. Left and right wrap within the row.
                int row = k / 3, col = k % 3;
                cell.navigation = new UnityEngine.UI.Navigation
                {
                    mode = UnityEngine.UI.Navigation.Mode.Explicit,
                    selectOnUp    = CellAt(cells, live, row - 1, col) ?? cell,
                    selectOnDown  = CellAt(cells, live, row + 1, col) ?? cell,
                    selectOnLeft  = RowWrap(cells, live, row, col, -1) ?? cell,
                    selectOnRight = RowWrap(cells, live, row, col,  1) ?? cell,
                };
            }

        }

        // 行 [0,1,2] 的某格 · 越界 / 该格无货 → null
        static GearElement CellAt(GearElement[] cells, bool[] live, int row, int col)
        {
            // Rows or columns outside 0..2, indexes past the cell array and empty cells all give
            // null.
            if (row < 0 || row > 2 || col < 0 || col > 2) return null;
            int i = row * 3 + col;
            if (i >= cells.Length || !live[i]) return null;
            return cells[i];
        }

        // 行内绕行：从 col+dir 起最多走 3 格（越界回绕另侧）· 跳过无货格 · 找不到 → null
        static GearElement RowWrap(GearElement[] cells, bool[] live, int row, int col, int dir)
        {
            // Steps 1 and 2 visit the other two columns in the given direction. Step 3 lands back
            // on col, so a live cell in an otherwise empty row returns itself. Example: col 0 with
            // dir -1 checks cols 2, 1, then 0.
            for (int step = 1; step <= 3; step++)
            {
                int nc = (((col + dir * step) % 3) + 3) % 3;   // 负数取模补回 0..2
                GearElement e = CellAt(cells, live, row, nc);
                if (e != null) return e;
            }
            return null;
        }

        /// <summary>
        /// Any exception along the player-to-inventory chain returns null, and callers treat that
        /// as having no inventory.
        /// </summary>
        internal static Characters.Player.ItemInventory Inventory()
        {
            try
            {
                Character ch = Singleton<Service>.Instance.levelManager.player;
                if (ch == null) return null;
                return ch.playerComponents.inventory.item;
            }
            catch { return null; }
        }
    }

    [HarmonyPatch(typeof(UI.Inventory.Panel), "OnEnable")]
    static class Patch_Panel_OnEnable
    {
        /// <summary>
        /// Runs before the original OnEnable, so each opening starts on page 0 and allows a fresh
        /// snapshot.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(UI.Inventory.Panel __instance)
        {
            try
            {
                Paging.PageState st = Paging.Of(__instance);
                st.page = 0;
                st.navSaved = false;
            }
            catch (Exception e) { D.Err("Panel.OnEnable 翻页初始化失败：" + e); }
        }

        /// <summary>
        /// Captures the navigation the original OnEnable has just left on the cells. The prefix
        /// cleared navSaved, so this capture is taken.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(UI.Inventory.Panel __instance)
        {
            try { Paging.Snapshot(__instance); }
            catch (Exception e) { D.Err("Panel.OnEnable 导航快照失败：" + e); }
        }
    }

    [HarmonyPatch(typeof(UI.Inventory.Panel), "Update")]
    static class Patch_Panel_Update
    {
        [HarmonyPostfix]
        static void Postfix(UI.Inventory.Panel __instance)
        {
            try
            {
                // Only a focused, active panel reacts. dir is added to the current page, and Flip
                // clamps the result.
                if (!__instance.focused) return;
                if (!__instance.gameObject.activeInHierarchy) return;
                int dir = Paging.ReadInput();
                if (dir == 0) return;
                Paging.Flip(__instance, Paging.Of(__instance).page + dir);
            }
            catch (Exception e) { D.Err("Panel.Update 翻页失败：" + e); }
        }
    }

    [HarmonyPatch(typeof(UI.Inventory.Panel), "OnDisable")]
    static class Patch_Panel_OnDisable
    {
        [HarmonyPostfix]
        static void Postfix(UI.Inventory.Panel __instance)
        {
            try
            {
                Paging.PageState st = Paging.Of(__instance);
                // 还原导航数组（必须 · 否则下次开菜单还是第 2 页残留的邻格）
                Paging.RestoreNavsInternal(__instance);
                // Resets to page 0 without a redraw. navSaved stays set until the next OnEnable
                // clears it.
                st.page = 0;
            }
            catch (Exception e) { D.Err("Panel.OnDisable 导航还原失败：" + e); }
        }
    }

    // 非第 1 页时，在原版 UpdateGearInfo 之后按本页重绘格子与邻格
    [HarmonyPatch(typeof(UI.Inventory.Panel), "UpdateGearInfo")]
    static class Patch_Panel_UpdateGearInfo
    {
        /// <summary>
        /// Runs after every UpdateGearInfo call, whether it comes from the game or from Flip. On
        /// later pages, RenderPage overwrites what the original drew.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(UI.Inventory.Panel __instance)
        {
            try
            {
                if (Paging.Of(__instance).page <= 0) return;   // 第 1 页保持原版
                Paging.RenderPage(__instance);
            }
            catch (Exception e) { D.Err("第 2 页渲染失败：" + e); }
        }
    }

    // 替换装备弹窗（ItemSelectNavigation）翻页
    [HarmonyPatch(typeof(UI.GearPopup.ItemSelectNavigation), "OnEnable")]
    static class Patch_ItemSelect_OnEnable
    {
        /// <summary>
        /// Resets the popup's paging through SelPaging each time it is enabled, and logs failures.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(UI.GearPopup.ItemSelectNavigation __instance)
        {
            try { SelPaging.Reset(__instance); }
            catch (Exception e) { D.Err("替换弹窗初始化失败：" + e); }
        }
    }

    [HarmonyPatch(typeof(UI.GearPopup.ItemSelectNavigation), "Update")]
    static class Patch_ItemSelect_Update
    {
        /// <summary>
        /// Runs every frame after the popup's own Update and hands it to SelPaging.Tick.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(UI.GearPopup.ItemSelectNavigation __instance)
        {
            try { SelPaging.Tick(__instance); }
            catch (Exception e) { D.Err("替换弹窗翻页失败：" + e); }
        }
    }
}
