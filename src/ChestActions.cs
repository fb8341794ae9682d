/*
 * Moves a count of one item between two inventories and sorts one inventory in place, reaching the
 * Inventory methods FindEmptySlot, TopFirst and Changed by reflection. AllButOne.Move first tops
 * up matching partial stacks in the target, then fills free cells one stack at a time. Sorter.Run
 * marks the cells that stay put, merges identical stacks, drops emptied ones, orders the rest with
 * Compare and lays them out row by row, then signals Changed so the inventory refreshes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ControllerPro
{
    // Move up to a given count of one item from one inventory into another.
    internal static class AllButOne
    {
        /// <summary>
        /// When this lookup fails, the empty-slot loop below never runs, so only existing stacks
        /// receive items.
        /// </summary>
        static readonly MethodInfo M_Empty = AccessTools.Method(typeof(Inventory), "FindEmptySlot");
        /// <summary>
        /// When this lookup fails, topFirst defaults to true for every empty-slot search.
        /// </summary>
        static readonly MethodInfo M_TopFirst = AccessTools.Method(typeof(Inventory), "TopFirst");

        // Stacks first (they absorb), empties after. Returns how much moved.
        public static int Move(Inventory from, Inventory to, ItemDrop.ItemData item, int want)
        {
            if (from == null || to == null || item == null || want <= 0) return 0;
            // Clamped to at least 1 so a zero stack size still lets each step move one item.
            int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int moved = 0;

            // Snapshot first: MoveItemToThis mutates `to`'s list, so the live enumeration must not be held.
            foreach (ItemDrop.ItemData pile in new List<ItemDrop.ItemData>(to.GetAllItems()))
            {
                if (want <= 0) break;
                // Skips the item itself, which shows up here when it already lies in the target
                // inventory.
                if (pile == item) continue;
                // A pile matches on name, quality and world level; full piles are skipped. With
                // want 30, max 50 and a pile of 40, n is min(30, 10) = 10, leaving want at 20.
                if (pile.m_shared.m_name != item.m_shared.m_name || pile.m_quality != item.m_quality
                    || pile.m_worldLevel != item.m_worldLevel || pile.m_stack >= max) continue;
                int n = Mathf.Min(want, max - pile.m_stack);
                // A failed move leaves the counts unchanged and the loop tries the next pile.
                if (to.MoveItemToThis(from, item, n, pile.m_gridPos.x, pile.m_gridPos.y))
                    { want -= n; moved += n; }
            }

            // Caps the loop at 64 rounds, so it ends even if free cells keep being reported.
            int guard = 0;
            while (want > 0 && M_Empty != null && guard++ < 64)
            {
                bool topFirst = M_TopFirst != null ? (bool)M_TopFirst.Invoke(to, new object[] { item }) : true;
                Vector2i slot = (Vector2i)M_Empty.Invoke(to, new object[] { topFirst });
                // Negative coordinates mean no free cell is left.
                if (slot.x < 0 || slot.y < 0) break;
                // Each free cell takes at most one full stack: want 120 with max 50 fills cells
                // with 50, 50 and 20.
                int n = Mathf.Min(want, max);
                if (!to.MoveItemToThis(from, item, n, slot.x, slot.y)) break;
                want -= n;
                moved += n;
            }
            return moved;
        }
    }

    // Sort an inventory: matching stacks are merged, then items are laid out by kind, name, quality and
    // stack size. Nothing is added or dropped.
    internal static class Sorter
    {
        static readonly MethodInfo M_Changed = AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// Ranks item types into groups 0 to 9 that sort in that order; any type not listed falls
        /// into group 9.
        /// </summary>
        static int Kind(ItemDrop.ItemData it)
        {
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 0;   // things you reach for mid-fight
                case ItemDrop.ItemData.ItemType.Shield:
                    return 1;
                case ItemDrop.ItemData.ItemType.Tool:
                    return 2;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 3;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 5;
                case ItemDrop.ItemData.ItemType.Fish:
                    return 6;
                case ItemDrop.ItemData.ItemType.Material:
                    return 7;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 8;
                default:
                    return 9;
            }
        }

        /// <summary>
        /// Orders by kind, then ordinal name, then higher quality first, then larger stack first;
        /// two items with the same name at quality 3 and 1 put the quality 3 one ahead.
        /// </summary>
        static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int c = Kind(a).CompareTo(Kind(b));
            if (c != 0) return c;
            c = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
            if (c != 0) return c;
            c = b.m_quality.CompareTo(a.m_quality);          // best first within a name
            return c != 0 ? c : b.m_stack.CompareTo(a.m_stack);
        }

        /// <summary>
        /// Items carrying any custom data never count as the same, so they are never merged.
        /// </summary>
        static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
                   && a.m_variant == b.m_variant && a.m_worldLevel == b.m_worldLevel
                   && (a.m_customData == null || a.m_customData.Count == 0)
                   && (b.m_customData == null || b.m_customData.Count == 0);
        }

        public static void Run(Inventory inv, bool isBag)
        {
            if (inv == null) return;
            int w = inv.GetWidth(), h = inv.GetHeight();
            if (w <= 0 || h <= 0) return;
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(inv.GetAllItems());

            // The cells that stay put: in the pack, equipped items and, when favorites hold the top row,
            // that whole row.
            bool[] reserved = new bool[w * h];
            // The top row is held back only for the player's bag, never for a container.
            bool topRow = isBag && Favorites.TopRow;
            if (topRow)
                for (int x = 0; x < w; x++) reserved[x] = true;          // row 0 is yours
            List<ItemDrop.ItemData> carried = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in all)
            {
                if (it == null) continue;
                // Row-major cell index: with width 8, grid position (2, 1) gives 10.
                int i = it.m_gridPos.y * w + it.m_gridPos.x;
                if (isBag && it.m_equipped && i >= 0 && i < reserved.Length) reserved[i] = true;
                else if (topRow && it.m_gridPos.y == 0) continue;        // favorites stay in row 0
                else carried.Add(it);
            }

            // Top up existing stacks before sorting; emptied stacks are removed.
            for (int i = 0; i < carried.Count; i++)
            {
                ItemDrop.ItemData a = carried[i];
                int max = a.m_shared.m_maxStackSize;
                if (max <= 1 || a.m_stack <= 0) continue;
                // Each earlier stack pulls from later matching ones until full: with max 20, a at
                // 15 and b at 10 move 5, leaving 20 and 5.
                for (int j = i + 1; j < carried.Count && a.m_stack < max; j++)
                {
                    ItemDrop.ItemData b = carried[j];
                    if (b.m_stack <= 0 || !Same(a, b)) continue;
                    int move = Mathf.Min(max - a.m_stack, b.m_stack);
                    a.m_stack += move;
                    b.m_stack -= move;
                }
            }
            // Walks backwards so RemoveAt does not shift the indices still to be visited.
            for (int i = carried.Count - 1; i >= 0; i--)
                if (carried[i].m_stack <= 0) { inv.RemoveItem(carried[i]); carried.RemoveAt(i); }

            carried.Sort(Compare);
            // Cells are filled in row-major order, skipping reserved ones.
            int cell = 0;
            foreach (ItemDrop.ItemData it in carried)
            {
                while (cell < reserved.Length && reserved[cell]) cell++;
                // When cells run out, the remaining items keep their current grid positions.
                if (cell >= reserved.Length) break;
                it.m_gridPos = new Vector2i(cell % w, cell / w);
                cell++;
            }
            // Called with two false arguments, and only when the method was found by reflection.
            if (M_Changed != null) M_Changed.Invoke(inv, new object[] { false, false });
        }
    }
}
