/*
 * Moves the small minimap down toward the bottom right of the screen, or hides it, and slides the
 * status effect list right into the space the map leaves. Tick hooks Apply onto
 * Canvas.willRenderCanvases once, then only refreshes the want and hide flags from the plugin
 * settings. Apply then runs before each canvas render, after the game's own layout writes for that
 * frame. Apply and PlaceEffects put their transforms back at the saved home positions before
 * measuring, so each frame's shift is worked out from the original place and never piles up.
 * Moved, ShiftY and Hidden are public; PicGaps uses ShiftY to report the map's gaps as if it had
 * not moved.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    // Moves the small minimap down to the bottom right or hides it, and moves
    // the status effects into the space it leaves.
    static class MapPlace
    {
        /// <summary>
        /// True only while the root sits away from home; it is cleared when the move is undone or
        /// the root object changes.
        /// </summary>
        public static bool Moved;
        /// <summary>
        /// The negative of the downward shift in screen pixels, or zero when not moved.
        /// </summary>
        public static float ShiftY;
        public static bool Hidden;

        /// <summary>
        /// Tick sets want and hide and Apply reads them; hooked keeps the render hook to a single
        /// subscription, and logged keeps the layout dump to the first Apply that finds a root.
        /// </summary>
        static bool hooked, want, hide, logged;
        static Vector2 home, effectsHome;
        /// <summary>
        /// These record which transforms home and effectsHome belong to, so a replaced minimap or
        /// HUD does not get an old position written onto it.
        /// </summary>
        static RectTransform movedRoot, movedEffects;
        static CanvasGroup fade;

        /// <summary>
        /// GetWorldCorners fills bottom left, top left, top right, bottom right, so index 2 is the
        /// top right corner and index 0 the bottom left.
        /// </summary>
        static readonly Vector3[] gapCorners = new Vector3[4];
        static readonly Vector3[] corners = new Vector3[4];

        // How far the map picture is from the screen's top right corner, as
        // it stood before being moved.
        public static bool PicGaps(out float right, out float top)
        {
            right = top = 0f;
            Minimap map = Minimap.instance;
            RectTransform pic = map != null && map.m_mapImageSmall != null ? map.m_mapImageSmall.rectTransform : null;
            if (pic == null || !pic.gameObject.activeInHierarchy) return false;
            pic.GetWorldCorners(gapCorners);
            right = Screen.width - gapCorners[2].x;
            // Subtracting the negative ShiftY adds the shift back: on a 1080 pixel screen, with
            // the top corner at 500 and ShiftY at -400, top is 1080 - 900 = 180.
            top = Screen.height - (gapCorners[2].y - ShiftY);
            // Succeeds only when the picture sits within a quarter of the screen from both the
            // right edge and the top edge.
            return right >= 0f && right < Screen.width * 0.25f && top >= 0f && top < Screen.height * 0.25f;
        }

        // Shifts the status effects right, up to the map's right edge.
        static void PlaceEffects(RectTransform map, bool on)
        {
            Hud hud = Hud.instance;
            RectTransform list = hud != null ? hud.m_statusEffectListRoot : null;
            // A different list object means effectsHome was saved for another object, so it is
            // dropped.
            if (list != movedEffects && movedEffects != null) movedEffects = null;
            if (list == null) return;
            if (!on)
            {
                if (movedEffects != null) { list.anchoredPosition = effectsHome; movedEffects = null; }
                return;
            }
            if (movedEffects == null) { effectsHome = list.anchoredPosition; movedEffects = list; }
            // Resetting before measuring keeps the gap relative to the list's own place.
            list.anchoredPosition = effectsHome;

            float rightEdge = float.MinValue;
            foreach (RectTransform effect in list)
            {
                if (effect.gameObject.activeInHierarchy)
                {
                    effect.GetWorldCorners(corners);
                    rightEdge = Mathf.Max(rightEdge, corners[2].x);
                }
            }
            // With no active effect, the sentinel is still there, so the list's own right edge is
            // used.
            if (rightEdge == float.MinValue)
            {
                list.GetWorldCorners(corners);
                rightEdge = corners[2].x;
            }
            map.GetWorldCorners(corners);
            float gap = corners[2].x - rightEdge;
            // Screen pixels become anchored units through the parent scale, with a floor so a zero
            // scale cannot divide by zero: a 120 pixel gap at scale 0.5 moves the list 240 units.
            float scale = list.parent != null ? Mathf.Max(0.0001f, list.parent.lossyScale.x) : 1f;
            // The list is only ever moved right, never left of its own place.
            if (gap > 0f) list.anchoredPosition = effectsHome + new Vector2(gap / scale, 0f);
        }

        public static void Tick()
        {
            if (!hooked)
            {
                hooked = true;
                Canvas.willRenderCanvases += Apply;
            }
            bool on = Plugin.LayoutOn;
            want = on && Plugin.MinimapBottom;
            hide = on && !Plugin.ShowMinimap.Value;
        }

        static void Hide(RectTransform root, bool on)
        {
            if (!on)
            {
                // Alpha is restored only if this code hid the map through a group on this same
                // root.
                if (Hidden && fade != null && fade.transform == root)
                {
                    fade.alpha = 1f;
                    fade.blocksRaycasts = true;
                }
                Hidden = false;
                return;
            }
            // An existing CanvasGroup on the root is reused before one is added.
            if (fade == null || fade.transform != root)
            {
                fade = root.GetComponent<CanvasGroup>();
                if (fade == null) fade = root.gameObject.AddComponent<CanvasGroup>();
            }
            if (fade.alpha != 0f) fade.alpha = 0f;
            fade.blocksRaycasts = false;
            Hidden = true;
        }

        static void Apply()
        {
            long started = Perf.Now();
            try
            {
                Minimap map = Minimap.instance;
                RectTransform root = map != null && map.m_smallRoot != null ? map.m_smallRoot.transform as RectTransform : null;
                // A new or missing root means the saved move state belongs to an old object, so it
                // is reset and home is taken again.
                if (root != movedRoot)
                {
                    Moved = false;
                    ShiftY = 0f;
                    movedRoot = null;
                }
                if (root == null) return;

                if (!logged)
                {
                    logged = true;
                    Transform parent = root.parent;
                    string parts = "";
                    foreach (Transform part in root) parts = parts + " [" + part.name + "]";
                    Plugin.Log.LogInfo("Minimap place: small map '" + root.name + "' under '" +
                        (parent != null ? parent.name : "-") + "'" +
                        (parent != null && parent.GetComponent<LayoutGroup>() != null ? " (a layout group places it)" : "") +
                        ", picture inside it: " + (map.m_mapImageSmall != null && map.m_mapImageSmall.transform.IsChildOf(root)) +
                        ", parts:" + parts);
                }

                Hide(root, hide);

                // The picture is measured when it lies inside the root, and otherwise the root
                // itself.
                RectTransform pic = map.m_mapImageSmall != null && map.m_mapImageSmall.transform.IsChildOf(root)
                    ? map.m_mapImageSmall.rectTransform : root;
                if (!want)
                {
                    if (Moved)
                    {
                        root.anchoredPosition = home;
                        Moved = false;
                        ShiftY = 0f;
                        movedRoot = null;
                        Plugin.Log.LogInfo("Minimap place: back to its own place");
                    }
                    // When the map is not moved, the effects shift only while the map is hidden
                    // and active; otherwise they go back home.
                    PlaceEffects(pic, hide && root.gameObject.activeInHierarchy);
                    return;
                }
                // An inactive root is left as it is, with no measuring and no state change.
                if (!root.gameObject.activeInHierarchy) return;

                if (!Moved)
                {
                    home = root.anchoredPosition;
                    movedRoot = root;
                    Plugin.Log.LogInfo("Minimap place: moving it to the bottom right (its own place " + home + ")");
                }
                root.anchoredPosition = home;

                float scale = root.parent != null ? Mathf.Max(0.0001f, root.parent.lossyScale.y) : 1f;
                // The effects are placed while the root is still at home, so they line up with the
                // map's right edge before it moves down.
                PlaceEffects(pic, true);
                pic.GetWorldCorners(corners);
                float topGap = Screen.height - corners[2].y;
                // The move puts the picture's bottom as far above the screen bottom as its top was
                // below the screen top: on 1080 pixels, top 1050 and bottom 850 give a shift of
                // 820, and the bottom lands at 30.
                float shift = Mathf.Clamp(corners[0].y - topGap, 0f, Screen.height);
                root.anchoredPosition = home - new Vector2(0f, shift / scale);
                Moved = true;
                ShiftY = -shift;
            }
            catch (Exception e)
            {
                // Any failure is logged as a warning and the frame is skipped; the finally block
                // still records the timing.
                Plugin.Log.LogWarning("Minimap place: " + e.Message);
            }
            finally
            {
                Perf.Lap("minimap move", started);
            }
        }
    }
}
