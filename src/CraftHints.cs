using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ControllerPro
{
    // A hint block at the bottom right of the crafting panel:
    //   - "Craft" / "Select" on A
    //   - "Craft ×n" on LStick + A
    // A row is dimmed when Valheim's own craft button cannot be pressed.
    internal static class CraftHints
    {
        static readonly TMP_Text[] rows = new TMP_Text[3];
        const float RowH = 26f;
        const float FromPanel = 18f;          // clearance under the crafting sheet's border
        // Spacing between the rows (0 = together).
        static float RowGap { get { return Mathf.Max(0f, Plugin.HudHintsSpacing.Value); } }
        static GameObject root;

        public static void Hide()
        {
            if (root != null && root.activeSelf) root.SetActive(false);
        }

        public static void Show(InventoryGui gui, bool on)
        {
            if (!on || !Plugin.ShowHints.Value || gui.m_crafting == null)
            {
                Hide();
                return;
            }
            // One-time build under the crafting panel.
            if (root == null)
            {
                Vector2 z = new Vector2(0f, 0f);
                // Take the look of an existing label on the inventory screen.
                TMP_Text like = gui.m_weight != null ? gui.m_weight : gui.m_armor != null ? gui.m_armor : gui.m_containerName;
                TMP_Text averia = null;                                // a key-hint label in the HUD's AveriaSans font
                // A failed lookup keeps the font copied from the label.
                try
                {
                    if (KeyHints.instance != null)
                        foreach (TMP_Text t in KeyHints.instance.GetComponentsInChildren<TMP_Text>(true))
                            if (t.font != null && t.font.name.Contains("AveriaSans")) { averia = t; break; }
                }
                catch (Exception) { averia = null; }
                root = Hints.New("ControllerPro_CraftHints", gui.m_crafting);
                // Pinned bottom-left with a right-edge pivot, 31 left of it. The height of 52 +
                // gap fits two 26-high rows; with a gap of 4 it is 56. This height is set once, at
                // build.
                Hints.Place(root, z, z, new Vector2(1f, 0f), new Vector2(-31f, 0f), new Vector2(10f, 52f + RowGap));
                for (int i = 0; i < 3; i++)
                {
                    rows[i] = Hints.Text(Hints.New("row" + i, root.transform), like, 16f,
                                         Color.white, TextAlignmentOptions.Right);
                    rows[i].fontStyle = FontStyles.Bold;
                    if (averia != null) { rows[i].font = averia.font; rows[i].fontSharedMaterial = averia.fontSharedMaterial; }
                    Hints.Place(rows[i].gameObject, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                                new Vector2(0f, -i * (RowH + RowGap)), new Vector2(420f, RowH));
                }
            }
            root.SetActive(true);

            bool fulfillable = gui.m_craftButton != null && gui.m_craftButton.gameObject.activeInHierarchy
                               && gui.m_craftButton.interactable;
            bool pointer = Cursor.On;
            // With the cursor off this is always true, so row 0 reads "Craft".
            bool overCraft = !pointer || Cursor.OverThis(gui.m_craftButton);

            string btn = Hints.Glyph("JoyButtonA");
            // With the cursor on, row 0 lights only over a button, and over the craft button only
            // if the recipe can be crafted.
            Set(0, (overCraft ? "Craft" : "Select") + "  " + btn, pointer ? Cursor.OverButton && (!overCraft || fulfillable) : fulfillable);
            // Shown as 5 if the field is missing or cannot be read.
            int amount = 5;
            try
            {
                FieldInfo f = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
                if (f != null) amount = (int)f.GetValue(gui);   // the game's current multi-craft amount
            }
            catch (Exception) { }
            Set(1, "Craft ×" + amount + "  " + Hints.Glyph("JoyLStick") + " + " + btn, fulfillable);
            // Row 2 is kept hidden.
            if (rows[2].gameObject.activeSelf) rows[2].gameObject.SetActive(false);
            // Shift each row so the text actually drawn lines up on the right.
            for (int i = 0; i < 2; i++)
            {
                RectTransform rt = rows[i].rectTransform;
                float pad;
                // The shift is held within ±80 units; it is 0 when no measure is returned.
                float x = HudHints.InkRight(rows[i], out pad) ? Mathf.Clamp(rt.rect.xMax - pad, -80f, 80f) : 0f;
                rt.anchoredPosition = new Vector2(x, -i * (RowH + RowGap));
            }
        }

        static void Set(int i, string text, bool on)
        {
            if (rows[i].text != text) rows[i].text = text;
            // Disabled rows are dimmed to 30%.
            rows[i].alpha = on ? 1f : 0.3f;
        }
    }
}
