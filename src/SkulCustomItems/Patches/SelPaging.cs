/*
 * Lets the item-replace popup page left and right through more items than its nine slots hold.
 * Tick reads the paging input while the popup is open and focused, and keeps a per-popup page
 * number in a weak table. Pages after the first reuse the nine slot elements, hiding empty ones
 * and giving each a callback that sets the popup's selected index and then calls
 * ItemSelect.OnItemSelected. Returning to page 0 re-shows every slot and runs the popup's own
 * OnEnable again. Private members are reached by reflection, and missing members leave the popup
 * unpaged.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Player;
using Data;
using ZalmeZo;
using GameResources;
using HarmonyLib;
using UI.GearPopup;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SkulCustomItems.Patches
{
    /// <summary>
    /// 「替换道具」弹窗（ItemSelectNavigation）的左右翻页。
    ///
    /// 弹窗只有 9 格，道具多于 9 个时，后面的道具原本选不到。
    ///
    /// 改法：
    ///   · 弹窗打开且有焦点时读取左右输入，按 9 个一页翻页。
    ///   · 第 2+ 页：把 9 个槽接管成这一页的道具（没道具的槽隐藏），点击时写入对应道具索引，
    ///     再走原版 ItemSelect.OnItemSelected 提交。
    ///   · 回到第 1 页：重新调用原版 ItemSelectNavigation.OnEnable() 恢复原状态。
    ///
    /// 用的是 ConditionalWeakTable，不往弹窗实例上塞字段。
    /// 反射容错，反射失败时 = 原样（不翻页）。
    /// </summary>
    internal static class SelPaging
    {
        /// <summary>
        /// Matches the popup's slot count. Page p covers inventory indices p*9 through p*9+8.
        /// </summary>
        private const int PageSize = 9;

        /// <summary>当前页（0 = 第一页）。弱键表：弹窗对象没了，它就没了。</summary>
        private static readonly ConditionalWeakTable<ItemSelectNavigation, int[]> _page =
            new ConditionalWeakTable<ItemSelectNavigation, int[]>();

        private static int Get(ItemSelectNavigation nav)
        {
            // A popup seen for the first time is stored at page 0.
            if (!_page.TryGetValue(nav, out var a)) { a = new[] { 0 }; _page.Add(nav, a); }
            return a[0];
        }

        private static void Set(ItemSelectNavigation nav, int v)
        {
            if (!_page.TryGetValue(nav, out var a)) { a = new[] { 0 }; _page.Add(nav, a); }
            a[0] = v;
        }

        // ---------- 反射：ItemSelectNavigation / ItemSelect 私有成员 ----------
        private static FieldInfo _fEls;          // ItemSelectNavigation._items : ItemSelectElement[]
        private static PropertyInfo _pIndex;     // ItemSelectNavigation.selectedItemIndex
        private static MethodInfo _mItemSelected;// ItemSelect.OnItemSelected(int)
        private static MethodInfo _mNavEnable;   // ItemSelectNavigation.OnEnable()（翻回第 1 页时重套原版状态）
        private static bool _reflReady;

        private static void EnsureRefl()
        {
            if (_reflReady) return;
            var tN = typeof(ItemSelectNavigation);
            var BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _fEls = tN.GetField("_items", BF);
            _pIndex = tN.GetProperty("selectedItemIndex", BF);
            _mNavEnable = tN.GetMethod("OnEnable", BF);        // ItemSelectNavigation.OnEnable()（重套原版状态）
            _mItemSelected = typeof(ItemSelect).GetMethod("OnItemSelected", BF); // ItemSelect 上
            // _mNavEnable is not required here. When it is missing, going back to page 0 still
            // re-shows the slots but skips the OnEnable call.
            _reflReady = _fEls != null && _pIndex != null && _mItemSelected != null;
            // 反射不齐时记一条日志，方便定位后面的道具选不到的原因。
            if (!_reflReady)
                D.Err("替换弹窗反射失败（_items=" + (_fEls != null) + " selectedItemIndex=" + (_pIndex != null)
                    + " OnItemSelected=" + (_mItemSelected != null) + "）—— 第 10 格选不到");
        }

        private static ItemSelectElement[] Els(ItemSelectNavigation nav)
        {
            EnsureRefl();
            // Returns the popup's own slot array, so changes to its elements affect the live
            // popup.
            return _fEls == null ? null : (ItemSelectElement[])_fEls.GetValue(nav);
        }

        internal static void Reset(ItemSelectNavigation nav)
        {
            // Only the stored page number changes. The slots themselves are not redrawn.
            Set(nav, 0);
        }

        /// <summary>
        /// 弹窗打开时读左右输入并翻页。
        /// </summary>
        internal static void Tick(ItemSelectNavigation nav)
        {
            if (!nav.gameObject.activeInHierarchy) return; // 没打开就不接管
            ItemSelect sel = nav.GetComponentInParent<ItemSelect>();
            if (sel == null || !sel.focused) return; // 弹窗没有焦点就不处理
            // Assumes -1, 0 or +1, since the new page is the old one plus this value and is then
            // clamped.
            int dir = Paging.ReadInput();
            if (dir == 0) return;
            ItemInventory inv = Paging.Inventory();
            if (inv == null || inv.items == null) return;
            // ☆ 按「最后一个真实道具的格位」算页数，已被清成 null 的尾部格位不算。
            int pages = (Paging.LastNonNull(inv) + 1 + PageSize - 1) / PageSize;
            if (pages < 1) pages = 1;
            if (pages < 2) return; // 只有一页，弹窗原生自己处理

            int old = Get(nav);
            int np = old + dir;
            if (np < 0) np = 0;
            if (np > pages - 1) np = pages - 1;
            // Pressing past the first or last page is clamped back to the same page and does
            // nothing.
            if (np == old) return;

            Set(nav, np);
            if (np == 0) RenderPage1(nav);            // 回到第一页：按原版状态重排
            else RenderPage2(nav, inv, np);
        }

        /// <summary>第 2+ 页：把 9 个槽全部接管成这一页的道具（没道具的槽隐藏）。</summary>
        private static void RenderPage2(ItemSelectNavigation nav, ItemInventory inv, int page)
        {
            ItemSelectElement[] els = Els(nav); if (els == null) return;
            int baseIdx = page * PageSize;
            ItemSelectElement first = null;
            int firstIdx = -1;
            for (int i = 0; i < els.Length; i++)
            {
                ItemSelectElement el = els[i]; if (el == null) continue;
                int idx = baseIdx + i;
                // Indices past the end of the list are treated like null entries, so their slots
                // are hidden. On page 1 a slot is hidden for each missing index from 9 to 17.
                Item it = idx < inv.items.Count ? inv.items[idx] : null;
                if (it == null) { el.gameObject.SetActive(false); continue; } // 这一格没道具 → 隐藏
                el.gameObject.SetActive(true);
                el.SetIcon(it.icon);
                int captured = idx;
                // Replaces the slot's callback. The captured index is the inventory position, not
                // the slot number, so slot 0 on page 1 selects item 9.
                el.onSelected = () =>
                {
                    try
                    {
                        SelectIndex(nav, captured);                          // ← 让原 ItemSelectNavigation 记住「点的是这个索引」
                        ItemSelect isel = nav.GetComponentInParent<ItemSelect>();
                        // The selected index is set before OnItemSelected runs, so the popup's
                        // state matches the item being submitted.
                        if (isel != null && _mItemSelected != null) _mItemSelected.Invoke(isel, new object[] { captured }); // ← 走原版提交路径
                    }
                    catch (Exception e) { D.Err("选第 " + (captured + 1) + " 格失败：" + e); }
                };
                if (first == null) { first = el; firstIdx = idx; }
            }
            // 默认选中这一页第一个有道具的格。
            if (first != null && EventSystem.current != null)
            {
                // Only the highlight and the index move here. Nothing is submitted until the
                // player picks a slot.
                EventSystem.current.SetSelectedGameObject(first.gameObject);
                // The popup's index follows the highlighted slot at once, not the one from the
                // previous page; the commit is left to the player's choice.
                SelectIndex(nav, firstIdx);
            }
        }

        /// <summary>第 1 页：重新显示全部槽，再调用一次 ItemSelectNavigation.OnEnable() 恢复原版状态，
        /// 最后选中第一格。OnEnable 失败只记日志，不提前返回。</summary>
        private static void RenderPage1(ItemSelectNavigation nav)
        {
            // 恢复所有槽的显示（第 2+ 页可能隐藏过一些）
            ItemSelectElement[] full = Els(nav);
            if (full == null) return;
            // Slots hidden on a later page are made visible again before OnEnable runs, so it sees
            // the full set.
            for (int i = 0; i < full.Length; i++) if (full[i] != null) full[i].gameObject.SetActive(true);
            try { if (_mNavEnable != null) _mNavEnable.Invoke(nav, null); }   // ← 原版状态重套
            catch (Exception e) { D.Err("替换弹窗回第 1 页失败：" + e); }
            if (full.Length > 0 && full[0] != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(full[0].gameObject);
                // Runs whatever callback slot 0 has after OnEnable, so the selection state follows
                // the highlighted first slot.
                if (full[0].onSelected != null) full[0].onSelected();
            }
        }

        private static void SelectIndex(ItemSelectNavigation nav, int idx)
        {
            EnsureRefl();
            if (_pIndex == null) return;
            // Passing true also returns a non-public setter.
            var setter = _pIndex.GetSetMethod(true);
            setter.Invoke(nav, new object[] { idx });
        }

    }
}
