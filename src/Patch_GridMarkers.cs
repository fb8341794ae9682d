using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    /// <summary>
    /// Runs after every UpdateGui of any grid, so the marks follow the game's own refresh of the
    /// slots.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class Patch_GridMarkers
    {
        private const float MarkScale = 0.8f;
        private const float Diamond = 5f;
        private const float DiamondPitch = 8f;

        private static readonly System.Reflection.FieldInfo F_elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// State per slot, kept across refreshes so each object is built only once.
        /// </summary>
        private static readonly Dictionary<InventoryElement, Slot> slots = new Dictionary<InventoryElement, Slot>();

        private class Slot
        {
            public TMP_Text number, mark;   // the binding number and the favourite mark
            /// <summary>
            /// Read once and restored whenever favourites are off.
            /// </summary>
            public bool numberOn;           // whether the game showed the number when it was first read
            public bool looked;             // whether the binding has been read
            public RectTransform levels;    // the group in the corner, spelling the quality out in diamonds
            public float inset = -1f;       // how far the marks sit inside the slot, measured once
            public readonly List<Image> diamonds = new List<Image>();
        }

        // How far the slot's amount text sits inside the slot's bottom right corner, measured from the ink of the
        // glyphs, or from the text's rect when there is no ink. Readings outside 2 to 12 fall back to 3.
        private static float Inset(InventoryElement el)
        {
            if (!(el.transform is RectTransform rt) || el.m_amount == null)
            {
                return 3f;
            }

            el.m_amount.ForceMeshUpdate(false, false);
            var b = el.m_amount.textBounds;
            if (b.size.x <= 0f)
            {
                el.m_amount.rectTransform.GetWorldCorners(corners);
            }
            else
            {
                corners[2] = el.m_amount.transform.TransformPoint(b.max);    // where the ink ends
                corners[0] = el.m_amount.transform.TransformPoint(b.min);    // its bottom
            }
            // The ink's right end and bottom, in the slot's own space.
            var at = rt.InverseTransformPoint(new Vector3(corners[2].x, corners[0].y, 0f));

            // The larger of the gaps to the slot's right and bottom edges.
            var edge = Mathf.Max(rt.rect.xMax - at.x, at.y - rt.rect.yMin);

            // Two units come off, never going below 2. Example: a gap of 7 gives 5; a gap of 15
            // gives 3.
            return edge >= 2f && edge <= 12f ? Mathf.Max(2f, edge - 2f) : 3f;
        }

        private static void Postfix(InventoryGrid __instance)
        {
            // Timed in finally, so early returns and failures are counted too.
            long t0 = Perf.Now();
            try
            {
                var gui = InventoryGui.instance;
                if (gui == null)
                {
                    return;
                }

                bool bag = __instance == gui.m_playerGrid;
                var elements = F_elements.GetValue(__instance) as List<InventoryElement>;
                var inv = __instance.GetInventory();
                if (elements == null || inv == null)
                {
                    return;
                }

                bool pad = Plugin.Enabled.Value && ZInput.IsGamepadActive();

                // Favourite marks serve the pad only, and only on the player's own grid; the mouse keeps its numbers.
                bool faves = bag && pad && Plugin.FavEnabled.Value;
                bool marks = faves && Plugin.FavMarkers.Value;

                foreach (var el in elements)
                {
                    if (el == null)
                    {
                        continue;
                    }

                    // Read once per element; later refreshes reuse what was found.
                    if (!slots.TryGetValue(el, out var s) || !s.looked)
                    {
                        s = new Slot();
                        s.looked = true;
                        var b = el.transform.Find("binding");
                        s.number = b != null ? b.GetComponent<TMP_Text>() : null;
                        s.numberOn = s.number != null && s.number.enabled;
                        slots[el] = s;
                    }

                    var it = el.m_used ? inv.GetItemAt(el.Position.x, el.Position.y) : null;

                    Levels(el, s, it);

                    if (bag)
                    {
                        Deposit.Grey(el, it);

                        // The number stands in the corner the mark holds, so it steps aside while the pad is in charge.
                        if (s.number != null)
                        {
                            // Shown only if the game showed it, and hidden while favourites are
                            // on.
                            bool want = s.numberOn && !faves;
                            if (s.number.enabled != want)
                            {
                                s.number.enabled = want;
                            }
                        }

                        // The column letter on the first row (pad only).
                        string glyph = marks && el.Position.y == 0 ? Favorites.ColumnGlyph(el.Position.x) : null;
                        bool mark = !string.IsNullOrEmpty(glyph);

                        // Built only once a mark is first needed; until then the slot gets nothing
                        // more.
                        if (s.mark == null)
                        {
                            if (!mark)
                            {
                                continue;
                            }
                            // Drawn in the font of the number, else of the weight or the container name.
                            var font = s.number != null ? s.number : gui.m_weight != null ? gui.m_weight : gui.m_containerName;
                            var go = Hints.New("ControllerPro_Fav", el.transform);
                            // At 0.8 of the source font size, pinned to the top left at the same
                            // inset the quality pips use from the top right.
                            s.mark = Hints.Text(go, font, font.fontSize * MarkScale, Color.white, TextAlignmentOptions.TopLeft);
                            s.mark.raycastTarget = false;
                            var corner = new Vector2(0f, 1f);
                            float inset = SlotInset(el, s);
                            Hints.Place(go, corner, corner, corner, new Vector2(inset, -inset), new Vector2(24f, 18f));
                        }

                        if (s.mark.gameObject.activeSelf != mark)
                        {
                            s.mark.gameObject.SetActive(mark);
                        }
                        if (mark && s.mark.text != glyph)
                        {
                            s.mark.text = glyph;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // A failure goes to Core.Fail rather than out of the game's UpdateGui.
                Core.Fail(e);
            }
            finally
            {
                Perf.Lap("bag marks", t0);
            }
        }

        private static float SlotInset(InventoryElement el, Slot s)
        {
            // Measured on first use and cached; -1 means not yet measured.
            if (s.inset < 0f)
            {
                s.inset = Inset(el);
            }
            return s.inset;
        }

        // The group in the top right corner: a pip per point of quality, each a rotated square so it reads as a
        // diamond. Built as the item needs it and hidden when it has none.
        private static void Levels(InventoryElement el, Slot s, ItemDrop.ItemData it)
        {
            var qualityText = el.m_quality;
            // At most 10 pips; none without an item or when the game's quality text is off.
            int n = it != null && qualityText != null && qualityText.enabled ? Mathf.Clamp(it.m_quality, 0, 10) : 0;

            if (n > 0)
            {
                // The game's quality text gives way to the pips.
                qualityText.enabled = false;
                if (s.levels == null)
                {
                    var at = new Vector2(1f, 1f);
                    float inset = SlotInset(el, s);
                    // 7.1 wide and 80 tall so ten pips fit: a 5 unit square turned 45 degrees is
                    // about 7.07 across, the first sits 3.55 down with its tip at the top, and the
                    // tenth ends near 3.55 + 9 × 8 + 3.54 ≈ 79.
                    s.levels = Hints.Place(Hints.New("ControllerPro_Level", el.transform), at, at, at,
                        new Vector2(-inset, -inset), new Vector2(7.1f, 80f));
                }
                // Pips are only ever added; spare ones are hidden below.
                while (s.diamonds.Count < n)
                {
                    var pip = Hints.Img(Hints.New("d" + s.diamonds.Count, s.levels), Hints.Solid(), Color.white);
                    pip.raycastTarget = false;          // a hover over it is over the slot
                    var top = new Vector2(0.5f, 1f);
                    Hints.Place(pip.gameObject, top, top, new Vector2(0.5f, 0.5f),
                        new Vector2(0f, -(3.55f + s.diamonds.Count * DiamondPitch)), new Vector2(Diamond, Diamond));
                    pip.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    s.diamonds.Add(pip);
                }
            }

            // Nothing to hide when the group was never built.
            if (s.levels == null)
            {
                return;
            }
            if (s.levels.gameObject.activeSelf != (n > 0))
            {
                s.levels.gameObject.SetActive(n > 0);
            }
            for (int i = 0; i < s.diamonds.Count; i++)
            {
                bool on = i < n;
                if (s.diamonds[i].gameObject.activeSelf != on)
                {
                    s.diamonds[i].gameObject.SetActive(on);
                }
                // The pips show in the colour the game paints quality with.
                if (on && qualityText != null)
                {
                    // Copied on every refresh, so the pips follow any colour the game gives its
                    // quality text.
                    s.diamonds[i].color = qualityText.color;
                }
            }
        }
    }
}
