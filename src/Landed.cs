/*
 * Flashes inventory slots that gained items. Snapshot records the stack count at each occupied
 * grid position. Mark is later given that record and queues a flash for every position that is new
 * or whose stack grew. Tick, called each frame, draws each flash as a fading white overlay on its
 * slot and drops it when done.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    // The inventory is compared with a snapshot of itself: any slot whose item is
    // new there or whose stack has grown pulses white and fades.
    internal static class Landed
    {
        /// <summary>
        /// One pending highlight; img stays null until Tick first finds the slot's element and
        /// builds its overlay.
        /// </summary>
        private class Flash
        {
            public InventoryGrid grid;
            public Vector2i pos;
            public float start;
            public Image img;
        }
        private static readonly List<Flash> live = new List<Flash>();
        /// <summary>
        /// Handle to the grid's private element list, which ElementAt searches to turn a grid
        /// position into its on-screen cell.
        /// </summary>
        private static readonly FieldInfo F_elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        public static Dictionary<Vector2i, int> Snapshot(InventoryGrid g)
        {
            Dictionary<Vector2i, int> d = new Dictionary<Vector2i, int>();
            Inventory inv = g != null ? g.GetInventory() : null;
            if (inv == null) return d;
            // Keyed by position alone, so an item moved into a different slot counts as new there.
            foreach (ItemDrop.ItemData it in inv.GetAllItems()) d[it.m_gridPos] = it.m_stack;
            return d;
        }

        public static void Mark(InventoryGrid g, Dictionary<Vector2i, int> before)
        {
            Inventory inv = g != null ? g.GetInventory() : null;
            if (inv == null || before == null) return;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                int was;
                // A position missing from the snapshot, or holding more than before, gets a flash;
                // equal or smaller stacks are skipped.
                if (before.TryGetValue(it.m_gridPos, out was) && was >= it.m_stack) continue;
                live.Add(new Flash { grid = g, pos = it.m_gridPos, start = Time.unscaledTime });
            }
        }

        private static RectTransform ElementAt(InventoryGrid g, Vector2i pos)
        {
            List<InventoryElement> elements = F_elements.GetValue(g) as List<InventoryElement>;
            if (elements == null) return null;
            foreach (InventoryElement e in elements)
                if (e != null && e.Position == pos) return e.transform as RectTransform;
            return null;
        }

        public static void Tick()
        {
            // FavFlash is used when positive, otherwise 0.3 seconds, and never below 0.05.
            float dur = Mathf.Max(0.05f, Plugin.FavFlash.Value > 0f ? Plugin.FavFlash.Value : 0.3f);
            // Walks backwards so RemoveAt doesn't skip the next flash.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Flash f = live[i];
                float p = (Time.unscaledTime - f.start) / dur;
                RectTransform cell = f.grid != null && InventoryGui.IsVisible() ? ElementAt(f.grid, f.pos) : null;
                // A flash ends when its time is up, or at once if its grid is gone, the inventory
                // is hidden or no element sits at that position.
                if (p >= 1f || cell == null)
                {
                    if (f.img != null) UnityEngine.Object.Destroy(f.img.gameObject);
                    live.RemoveAt(i);
                    continue;
                }
                // The overlay is rebuilt if it was destroyed or now sits under a different
                // element.
                if (f.img == null || f.img.transform.parent != cell)
                {
                    if (f.img != null) UnityEngine.Object.Destroy(f.img.gameObject);
                    f.img = Hints.Img(Hints.New("cp_landed", cell), Hints.Plate(), Color.clear);
                    RectTransform rt = (RectTransform)f.img.transform;
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                }
                // First sibling keeps the plate behind the slot's icon and text.
                f.img.transform.SetAsFirstSibling();
                // Alpha falls off quadratically from 0.32: halfway through, p = 0.5 gives 0.32 ×
                // 0.25 = 0.08.
                f.img.color = new Color(1f, 1f, 1f, 0.32f * (1f - p) * (1f - p));
            }
        }
    }
}
