using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace ControllerPro
{
    // A virtual mouse moved with the left stick, living on the build panel and nowhere else.
    // While it is on, navigation is taken back from the event system, the smallest control under the
    // cursor is selected, and A sends that control a submit event.
    internal static class BuildCursor
    {
        /// <summary>
        /// True while the virtual cursor is live; only Stop clears it.
        /// </summary>
        public static bool On;

        static Vector2 pos;
        static GameObject root;                 // the dot and its look
        static Selectable[] targets;            // every button on the panel, cached; rebuilt when the panel changes
        static ScrollRect[] lists;
        /// <summary>
        /// Time after which the target and list arrays are gathered again.
        /// </summary>
        static float lookAt;
        static Selectable hover;                // whatever it is over this frame
        static bool overTarget;
        static bool tookNav;                    // whether it has taken the event system from the pad
        static BuildUi builtFor;                // the panel targets were gathered for
        /// <summary>
        /// Kept between frames and updated by CursorLook.Hover through ref.
        /// </summary>
        static float hoverK;

        // Panel closed or cursor no longer wanted: hand the event system back and hide the dot. The root is
        // not destroyed — it is reused next time.
        public static void Stop()
        {
            // Navigation is handed back only if this class took it, so a setting the game made
            // itself is left alone.
            if (tookNav && EventSystem.current != null) EventSystem.current.sendNavigationEvents = true;
            tookNav = false;
            On = false;
            hover = null;
            overTarget = false;
            if (root != null && root.activeSelf) root.SetActive(false);
        }

        /// <summary>
        /// One buffer is shared by every GetWorldCorners call, so no array is allocated per frame.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];

        static bool Over(RectTransform rt)
        {
            // Hidden or destroyed rects never catch the cursor.
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, pos);
        }

        // Watch the build panel and run the virtual cursor, driven off ZInput.
        public static void Update()
        {
            Hud hud = Hud.instance;
            BuildUi ui = hud != null ? hud.m_buildUi : null;
            // If any condition fails, the cursor stops and navigation returns, including when the
            // search field takes focus.
            bool wanted = Plugin.Enabled.Value && Plugin.CursorEnabled.Value && ui != null && ui.gameObject.activeInHierarchy
                          && ZInput.IsGamepadActive() && !ui.SearchFieldFocused && EventSystem.current != null;
            // Stop runs only when there is something to undo, not on every idle frame.
            if (!wanted) { if (On || tookNav) Stop(); return; }

            EventSystem es = EventSystem.current;
            Vector2 stick = ZInput.GetJoyLeftStick();
            float mag = stick.magnitude;

            if (!On)
            {
                // Start the virtual cursor at the game's own current selection when there is one;
                // otherwise at the centre of the screen.
                if (mag < 0.35f) return;
                On = true;
                GameObject cur = es.currentSelectedGameObject;
                // Only a selection inside the build panel gives the start point.
                RectTransform crt = cur != null && cur.transform.IsChildOf(ui.transform) ? cur.transform as RectTransform : null;
                // Corners 0 and 2 are opposite corners, so their midpoint is the centre of the
                // selected control.
                if (crt != null) { crt.GetWorldCorners(corners); pos = (corners[0] + corners[2]) * 0.5f; }
                else pos = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                es.sendNavigationEvents = false;
                tookNav = true;
            }
            else if (Core.RawHeld("JoyDPadLeft") || Core.RawHeld("JoyDPadRight") || Core.RawHeld("JoyDPadUp") || Core.RawHeld("JoyDPadDown"))
            {
                // Any d-pad press gives control back to the game's own navigation.
                Stop();
                return;
            }

            // If something then handed navigation back to the event system, take it again for as long as
            // the cursor is live — otherwise the selection wanders and A presses the wrong control.
            if (es.sendNavigationEvents) es.sendNavigationEvents = false;

            // Unscaled time keeps the cursor moving while game time is paused or slowed.
            float dt = Time.unscaledDeltaTime;
            if (mag > 0.15f)
            {
                // A small push is a fine step and a full push crosses the screen.
                float max = (overTarget ? Plugin.CursorSlotSpeed.Value : Plugin.CursorPanelSpeed.Value) * (Screen.height / 1080f)
                            * Mathf.Pow(Mathf.Min(1f, mag), 1.6f);
                // stick / mag is the unit direction, and the speed follows a 1.6 power curve
                // scaled to screen height. A half push (0.5^1.6 ≈ 0.33) moves at a third of full
                // speed, and a 2160-pixel screen doubles the rate.
                pos += (stick / mag) * max * dt;
                // Keeps the point 4 pixels inside the screen edges.
                pos.x = Mathf.Clamp(pos.x, 4f, Screen.width - 4f);
                pos.y = Mathf.Clamp(pos.y, 4f, Screen.height - 4f);
            }

            // Rebuild the target list when the panel changes or once in a while (pieces enable/disable
            // behind our back).
            if (!ReferenceEquals(builtFor, ui) || targets == null || Time.unscaledTime > lookAt)
            {
                builtFor = ui;
                // Inactive controls are skipped here; the 0.4 s timer picks them up once they turn
                // on.
                targets = ui.GetComponentsInChildren<Selectable>(false);   // active ones only
                lists = ui.GetComponentsInChildren<ScrollRect>(false);
                lookAt = Time.unscaledTime + 0.4f;
            }

            Selectable aimed = null;
            float best = float.MaxValue;
            foreach (Selectable b in targets)
            {
                if (b == null || !b.isActiveAndEnabled || !b.interactable) continue;
                // Text fields, scrollbars and sliders are never aimed at, so the cursor falls
                // through to a control beneath them or to nothing.
                if (b is TMP_InputField || b is InputField || b is Scrollbar || b is Slider) continue;
                RectTransform rt = b.transform as RectTransform;
                if (!Over(rt)) continue;
                // Nested controls: the smallest one under the point wins.
                float area = Mathf.Abs(rt.rect.width * rt.rect.height);
                // On equal areas, the first one found stays.
                if (area < best) { aimed = b; best = area; }
            }
            // Select is sent only when the aim changes. Moving onto empty space clears hover but
            // leaves the last selection in place.
            if (aimed != null && aimed != hover) aimed.Select();
            hover = aimed;
            overTarget = aimed != null;

            // A sends a submit event to whatever is under the cursor.
            if (hover != null && Core.RawDown("JoyButtonA"))
            {
                // The submit goes straight to the control, because navigation events are switched
                // off while the cursor is live.
                ExecuteEvents.Execute(hover.gameObject, new BaseEventData(es), ExecuteEvents.submitHandler);
            }

            // Keep the panel's own scroll positions and drive the smallest scroller under the point
            // from the right stick.
            Scroll.Pin(lists);
            float rv = ZInput.GetJoyRightStick().y;
            if (Mathf.Abs(rv) >= 0.2f && lists != null && Plugin.ScrollSpeed.Value > 0f)
            {
                ScrollRect bestList = null;
                float bestSize = float.MaxValue;
                foreach (ScrollRect sr in lists)
                {
                    if (sr == null || !sr.isActiveAndEnabled || sr.content == null || !sr.vertical) continue;
                    RectTransform vp = sr.viewport != null ? sr.viewport : sr.transform as RectTransform;
                    // A list whose content fits its viewport to within 1 unit has nothing to
                    // scroll.
                    if (sr.content.rect.height - vp.rect.height <= 1f) continue;
                    if (!Over(vp)) continue;
                    float a = Mathf.Abs(vp.rect.width * vp.rect.height);
                    if (a < bestSize) { bestList = sr; bestSize = a; }
                }
                if (bestList != null) Scroll.Move(bestList, rv * Plugin.ScrollSpeed.Value * dt);
            }
            // Runs after Move, so the value just written is the one that gets held.
            Scroll.Hold();

            // The dot and its look.
            if (root == null)
            {
                Vector2 mid = new Vector2(0.5f, 0.5f);
                // Parented to the panel; once it is destroyed, root compares equal to null and the
                // dot is rebuilt.
                root = Hints.New("ControllerPro_BuildCursor", ui.transform);
                Hints.Place(root, mid, mid, mid, Vector2.zero, new Vector2(30f, 30f));
                // a black ring under a white one, with a white dot in the middle
                GameObject shade = Hints.New("shade", root.transform);
                Hints.Img(shade, Hints.Ring(), new Color(0f, 0f, 0f, 0.7f));
                Hints.Place(shade, mid, mid, mid, Vector2.zero, new Vector2(30f, 30f));
                GameObject ring = Hints.New("ring", root.transform);
                Hints.Img(ring, Hints.Ring(), Color.white);
                Hints.Place(ring, mid, mid, mid, Vector2.zero, new Vector2(26f, 26f));
                GameObject dot = Hints.New("dot", root.transform);
                Hints.Img(dot, Hints.Disc(), Color.white);
                Hints.Place(dot, mid, mid, mid, Vector2.zero, new Vector2(5f, 5f));
            }
            root.SetActive(true);
            // Raised every frame so children added later do not draw over the dot.
            root.transform.SetAsLastSibling();   // on top of the panel
            // Keeps the current z and sets only the screen x and y.
            root.transform.position = new Vector3(pos.x, pos.y, root.transform.position.z);
            CursorLook.Hover(root, ref hoverK, overTarget);
        }
    }

    // Scroll a ScrollRect with the right stick: the one the cursor is over, or else the first one in the
    // current panel. Scrollers that are pinned are held at their value each frame, so the game's own
    // layout passes do not pull them back; Release lets go of all of them.
    internal static class Scroll
    {
        /// <summary>
        /// Each pinned scroller mapped to the normalized position it is held at.
        /// </summary>
        static readonly Dictionary<ScrollRect, float> held = new Dictionary<ScrollRect, float>();
        /// <summary>
        /// Scratch list reused by Hold, because entries cannot be removed from held while it is
        /// being enumerated.
        /// </summary>
        static readonly List<ScrollRect> gone = new List<ScrollRect>();

        // Take over whatever these scrollers hold right now; they stay held until Release.
        public static void Pin(ScrollRect[] all)
        {
            if (all == null) return;
            foreach (ScrollRect sr in all)
                if (sr != null && sr.vertical && !held.ContainsKey(sr)) held[sr] = sr.verticalNormalizedPosition;
        }

        // Move: one scroller, proportionally to its own scrollable range so every list travels the same
        // speed.
        public static void Move(ScrollRect r, float by)
        {
            RectTransform vp = r.viewport != null ? r.viewport : r.transform as RectTransform;
            // Range is in content units. With content 1000 and viewport 400, the range is 600, so
            // a move of 300 shifts the position by 0.5.
            float range = r.content.rect.height - vp.rect.height;
            if (range <= 1f) return;
            float n;
            if (!held.TryGetValue(r, out n)) n = r.verticalNormalizedPosition;
            n = Mathf.Clamp01(n + by / range);
            // An unpinned scroller is written directly and is not added to held.
            if (held.ContainsKey(r)) held[r] = n;
            r.verticalNormalizedPosition = n;
        }

        // Hold: write back anything that wandered since the last frame.
        public static void Hold()
        {
            if (held.Count == 0) return;
            foreach (KeyValuePair<ScrollRect, float> kv in held)
            {
                ScrollRect r = kv.Key;
                if (r == null) { gone.Add(r); continue; }
                // Inactive scrollers stay pinned but are not written.
                if (!r.isActiveAndEnabled) continue;
                // Only a drift larger than 0.0005 is written back.
                if (Mathf.Abs(r.verticalNormalizedPosition - kv.Value) > 0.0005f) r.verticalNormalizedPosition = kv.Value;
                // Zeroing velocity stops inertia from carrying the list past the held value.
                r.velocity = Vector2.zero;
            }
            if (gone.Count > 0)
            {
                foreach (ScrollRect r in gone) held.Remove(r);
                gone.Clear();
            }
        }

        // Release: let go of everything.
        public static void Release()
        {
            if (held.Count > 0) held.Clear();
        }
        static ScrollRect[] lists;
        static float listsAt;

        /// <summary>
        /// Right-stick scrolling on the inventory screen. Pinning and holding happen only while
        /// Cursor.On.
        /// </summary>
        public static void Tick(InventoryGui gui)
        {
            // Refresh on a timer rather than only at open: lists can appear after the menu opens.
            if (lists == null || Time.unscaledTime > listsAt)
            {
                lists = gui.GetComponentsInChildren<ScrollRect>(false);
                listsAt = Time.unscaledTime + 0.5f;
            }

            if (Cursor.On) Pin(lists);

            float rv = ZInput.GetJoyRightStick().y;
            if (Mathf.Abs(rv) >= 0.2f && Plugin.ScrollSpeed.Value > 0f)
            {
                ScrollRect best = null, fallback = null;
                float bestSize = float.MaxValue;
                // The fallback is the first scrollable list inside this panel, in child order. It
                // is used when the cursor is off or over no list.
                RectTransform panel = Dim.CurrentPanel;
                foreach (ScrollRect s in lists)
                {
                    if (s == null || !s.isActiveAndEnabled || s.content == null || !s.vertical) continue;
                    RectTransform vp = s.viewport != null ? s.viewport : s.transform as RectTransform;
                    if (s.content.rect.height - vp.rect.height <= 1f) continue;   // nothing to scroll
                    if (Cursor.On && Cursor.Over(vp))
                    {
                        float a = Mathf.Abs(vp.rect.width * vp.rect.height);
                        if (a < bestSize) { best = s; bestSize = a; }
                    }
                    if (fallback == null && panel != null && s.transform.IsChildOf(panel)) fallback = s;
                }
                ScrollRect pick = best != null ? best : fallback;
                if (pick != null) Move(pick, rv * Plugin.ScrollSpeed.Value * Time.unscaledDeltaTime);
            }

            if (Cursor.On) Hold();   // keep the panel's own scroll positions alive under the virtual cursor
        }
    }
}
