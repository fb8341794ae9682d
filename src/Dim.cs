using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    // Dims the inventory panels that are not in use. Each panel gets a layer
    // of black copies of its own background art, laid over the originals and
    // faded up to a set strength. Strength comes from the settings; turning
    // dimming off hides the layers at once.
    internal static class Dim
    {
        /// <summary>
        /// One dimming layer per panel. a is its fade from 0 to 1. src and dst are matched by
        /// index: dst[i] is the black copy of src[i].
        /// </summary>
        private class Panel
        {
            public RectTransform rt;
            public GameObject root;
            public CanvasGroup group;
            public Transform frame;
            public float a;
            public readonly List<RectTransform> src = new List<RectTransform>();
            public readonly List<RectTransform> dst = new List<RectTransform>();
        }

        /// <summary>
        /// Index 0 is the player inventory, 1 the container, 2 crafting and 3 info, as set in
        /// Apply.
        /// </summary>
        private static Panel[] panels = new Panel[4];
        private static RectTransform[] rts = new RectTransform[4];
        /// <summary>
        /// -1 means no panel is current.
        /// </summary>
        private static int current = -1;
        private const float FadeSeconds = 0.12f;
        private static bool showing;

        public static int Current { get { return current; } }
        public static RectTransform CurrentPanel
        {
            get { return current < 0 ? null : rts[current]; }
        }

        public static void Clear()
        {
            // Does work only once after an Apply, so later calls cost nothing.
            if (!showing) return;
            showing = false;
            current = -1;
            for (int i = 0; i < panels.Length; i++)
            {
                Panel p = panels[i];
                if (p == null) continue;
                if (p.root != null) { p.a = 0f; p.group.alpha = 0f; p.root.SetActive(false); }
            }
        }

        private static void AddPiece(Panel p, Transform art)
        {
            Image img = art != null ? art.GetComponent<Image>() : null;
            if (img == null || img.sprite == null) return;
            // Type, pixels-per-unit multiplier and aspect are copied so sliced or tiled art gets
            // the same outline in black.
            Image c = Hints.Img(Hints.New("piece", p.root.transform), img.sprite, Color.black);
            c.type = img.type;
            c.pixelsPerUnitMultiplier = img.pixelsPerUnitMultiplier;
            c.preserveAspect = img.preserveAspect;
            p.src.Add(img.rectTransform);
            p.dst.Add(c.rectTransform);
        }

        private static Panel Get(int i)
        {
            RectTransform rt = rts[i];
            Panel p = panels[i];
            if (rt == null) return null;
            // The layer is reused while it exists and the panel object is the same. Otherwise a
            // fresh one is built.
            if (p != null && p.root != null && p.rt == rt) return p;

            Vector2 center = new Vector2(0.5f, 0.5f);
            p = new Panel();
            p.rt = rt;
            // Find uses this frame to tell whether panel 2 or 3 is in use.
            p.frame = rt.Find("selected_frame");
            // One layer stretched over the whole panel. At 0 the panel shows
            // as it is, at 1 it is covered by the copies.
            p.root = Hints.New("ControllerPro_Dim", rt);
            Hints.Place(p.root, Vector2.zero, Vector2.one, center, Vector2.zero, Vector2.zero);
            p.group = p.root.AddComponent<CanvasGroup>();
            p.group.blocksRaycasts = false;
            p.group.interactable = false;
            p.group.alpha = 0f;
            Transform bkg = rt.Find("Bkg");
            if (bkg == null) bkg = rt.Find("bkg");
            AddPiece(p, bkg);
            // The rest are found by having a background of their own, not by
            // name. The other tracked panels are skipped.
            foreach (Transform child in rt)
            {
                if (child == p.root.transform) continue;
                // A nested tracked panel keeps its art out of this layer, so it is not dimmed
                // twice.
                if (Array.IndexOf(rts, child as RectTransform) >= 0) continue;
                AddPiece(p, child.Find("bkg"));
                // RepairSimple holds its background image on itself, not in a bkg child.
                if (child.name == "RepairSimple") AddPiece(p, child);
            }
            if (p.src.Count == 0)
                Plugin.Log.LogInfo("Panel dimming: no background art found on '" + rt.name
                                   + "', it will stay as it is");
            // Starts hidden. Apply shows it only once its fade is above zero.
            p.root.SetActive(false);
            panels[i] = p;
            return p;
        }

        private static void Follow(Panel p)
        {
            Vector2 center = new Vector2(0.5f, 0.5f);
            // The copies are laid out in the layer's local space, i.e. already
            // scaled by the panel and the menu scale. Divide that scale back out
            // or it is applied twice.
            Vector3 host = p.root.transform.lossyScale;
            for (int i = 0; i < p.src.Count; i++)
            {
                RectTransform s = p.src[i];
                RectTransform d = p.dst[i];
                if (s == null || d == null) continue;
                bool on = s.gameObject.activeInHierarchy;
                // A copy is shown only while its source is shown.
                if (d.gameObject.activeSelf != on) d.gameObject.SetActive(on);
                if (!on) continue;
                Vector3 k = s.lossyScale;
                // Anchors are centred and size, position and rotation are taken from the source,
                // so the copy covers it wherever it is laid out.
                d.anchorMin = d.anchorMax = center;
                d.pivot = s.pivot;
                d.sizeDelta = s.rect.size;
                d.position = s.position;
                d.rotation = s.rotation;
                // For example, source scale 0.8 and layer scale 0.8 give a local scale of 1. A
                // zero layer scale falls back to 1.
                d.localScale = new Vector3(
                    host.x != 0f ? k.x / host.x : 1f,
                    host.y != 0f ? k.y / host.y : 1f, 1f);
            }
        }

        private static int Find(InventoryGui gui)
        {
            if (Cursor.On)
            {
                // Which panel the cursor is over. When it is over none, there
                // is no panel in use.
                if (current >= 0 && Cursor.OverPanel(rts[current])) return current;
                for (int i = 0; i < 4; i++) if (Cursor.OverPanel(rts[i])) return i;
                return -1;
            }
            InventoryGrid player = gui.m_playerGrid;
            InventoryGrid cont = gui.IsContainerOpen() ? gui.ContainerGrid : null;
            // The player grid wins over the container. Panels 2 and 3 count as in use by their
            // selection frame.
            if (player != null && player.m_uiGroup != null && player.m_uiGroup.IsActive) return 0;
            if (cont != null && cont.m_uiGroup != null && cont.m_uiGroup.IsActive) return 1;
            for (int i = 2; i < 4; i++)
                if (panels[i] != null && panels[i].frame != null
                    && panels[i].frame.gameObject.activeInHierarchy) return i;
            return -1;
        }

        public static void Apply(InventoryGui gui)
        {
            // Player inventory, container, crafting and info panels.
            rts[0] = gui.m_player;
            rts[1] = gui.m_container;
            rts[2] = gui.m_crafting;
            rts[3] = gui.m_info;
            for (int i = 0; i < 4; i++) Get(i);

            int found = Find(gui);
            // A -1 leaves current as it was, so the last panel in use stays the undimmed one.
            if (found >= 0) current = found;
            showing = true;

            if (!Plugin.DimPanels.Value)
            {
                // Off. Put any dimmed panel straight back, no fade.
                foreach (Panel p in panels)
                    if (p != null && p.root != null && p.root.activeSelf)
                    { p.a = 0f; p.root.SetActive(false); }
                return;
            }

            float strength = Mathf.Clamp01(Plugin.DimStrength.Value);
            float step = Time.unscaledDeltaTime / FadeSeconds;
            bool container = gui.IsContainerOpen();
            for (int i = 0; i < 4; i++)
            {
                Panel p = panels[i];
                if (p == null || p.root == null) continue;
                // With a container open, the player inventory and the container
                // count as one pair: while either is current, neither is
                // dimmed. Every other panel that is not current is dimmed.
                bool pair = container && i <= 1 && current <= 1;
                bool wanted = current >= 0 && i != current && !pair
                              && p.rt.gameObject.activeInHierarchy;
                p.a = Mathf.MoveTowards(p.a, wanted ? 1f : 0f, step);
                // Below this the layer is turned off instead of drawn at near zero alpha.
                bool visible = p.a > 0.001f;
                if (p.root.activeSelf != visible) p.root.SetActive(visible);
                if (!visible) continue;
                // Kept as the last child so it draws above everything else in the panel, including
                // children added later.
                p.root.transform.SetAsLastSibling();
                Follow(p);
                // For example, strength 0.6 at half fade gives an alpha of 0.3.
                p.group.alpha = p.a * strength;
            }
        }
    }

    /// <summary>
    /// Runs after the game has placed a tooltip, and only with an exclusive gamepad and the
    /// inventory open.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), "AnchorTooltip")]
    internal static class Patch_TooltipTop
    {
        private static readonly FieldInfo F_tip =
            AccessTools.Field(typeof(UITooltip), "m_tooltip");
        private static readonly FieldInfo F_current =
            AccessTools.Field(typeof(UITooltip), "m_current");
        /// <summary>
        /// Corner buffer shared by all calls: 0 is bottom-left, 1 top-left.
        /// </summary>
        private static readonly Vector3[] c = new Vector3[4];

        private static void Postfix(UITooltip __instance)
        {
            try
            {
                if (!Plugin.Enabled.Value || !ZInput.IsExclusiveGamepadActive()
                    || !InventoryGui.IsVisible()) return;
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || gui.m_player == null
                    || F_tip == null || F_current == null) return;

                // Only tooltips shown for a slot in the player or container
                // panel. Anything else keeps the game's placement.
                if (!ReferenceEquals(F_current.GetValue(null), __instance)) return;
                GameObject go = F_tip.GetValue(null) as GameObject;
                if (go == null || go.transform.childCount == 0) return;
                Transform host = __instance.transform;
                if (!host.IsChildOf(gui.m_player))
                {
                    if (gui.m_container == null || !host.IsChildOf(gui.m_container)) return;
                }
                RectTransform box = go.transform.GetChild(0) as RectTransform;
                if (box == null) return;

                // Line the tooltip's top edge up with the player panel's top.
                gui.m_player.GetWorldCorners(c);
                float top = c[1].y;
                box.GetWorldCorners(c);
                float lift = top - c[1].y;
                // Gaps under half a unit are left alone, so it does not jitter.
                if (Mathf.Abs(lift) < 0.5f) return;

                // ...but keep its bottom edge on screen.
                if (c[0].y + lift < 0f) lift = -c[0].y;
                go.transform.position += new Vector3(0f, lift, 0f);
            }
            catch (Exception e)
            {
                // On failure the tooltip stays where the game placed it.
                Plugin.Log.LogWarning("Tooltip placement: " + e.Message);
            }
        }
    }
}
