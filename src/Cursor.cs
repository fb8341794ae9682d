using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ControllerPro
{
    // The stick becomes one cursor that can be over anything: a slot, a button, a panel, nothing.
    //
    //   - Over a slot the grid's own gamepad selection follows it.
    //   - Over a button the button is selected, and a click presses it.
    //   - Off everything the selection parks on an empty element.
    internal static class Cursor
    {
        /// <summary>
        /// Set once the stick passes 0.35; the flags below mean something only while it is set.
        /// </summary>
        public static bool On;            // the stick has been taken up
        public static bool OffGrid;       // not over any slot
        public static bool Outside;       // over nothing at all
        public static bool OverButton;    // a click presses it

        public static InventoryGrid PanelGrid;   // the grid whose panel the cursor is over, off any slot and button

        public static Vector2 Pos;

        /// <summary>
        /// Shared scratch for GetWorldCorners: [0] is bottom left and [2] top right, so their
        /// midpoint is a rect's centre.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static bool overTarget;            // a button or slot under the cursor
        private static bool inPanel;               // a slot, or the bag, chest, crafting or info panel: the slower speed
        private static Selectable hover;           // the button under the cursor, to show and to press
        private static Selectable selected;        // what is actually selected now, so it is not selected twice
        private static int lastGroup = -1;         // the group last seen active
        /// <summary>
        /// Starts far enough back that no group change near startup counts as a bumper switch.
        /// </summary>
        private static int bumperFrame = -10;      // the frame a bumper or tab button was last pressed
        private static GameObject root;
        private static Selectable[] buttons;       // the screen's buttons, gathered rather than named
        /// <summary>
        /// Unscaled time after which the button list is gathered again.
        /// </summary>
        private static float buttonsAt;
        private static float travel;               // how long the stick has been off any target, easing toward the travel speed
        private static GameObject parked;          // an empty element for the selection while the cursor is over nothing
        private static Image curRing, curDot;

        private static Image curTrack, curFill;    // the hold on a button, shown instead of the ring while it is held
        private static float hoverK;               // how fully it has come to life over something
        private static bool onSomething;           // a button, or a slot with something to take

        private static readonly System.Reflection.FieldInfo F_elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly System.Reflection.FieldInfo F_dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        private static readonly System.Reflection.MethodInfo M_SetActiveGroup = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) });
        private static readonly System.Reflection.MethodInfo M_OnDropOutside = AccessTools.Method(typeof(InventoryGui), "OnDropOutside");

        /// <summary>
        /// Resets every flag and releases the selection, so the next Step waits for the stick again
        /// before taking over.
        /// </summary>
        public static void Stop()
        {
            // Clears the selection only while it still sits on the parked element; a selection
            // made elsewhere stays.
            Unpark();
            OverButton = Outside = OffGrid = On = false;
            PanelGrid = null;
            selected = hover = null;
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        // Hides the cursor without resetting it.
        public static void Pause()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        /// <summary>
        /// Exact hit test with no camera at the cursor position; inactive objects never count.
        /// </summary>
        public static bool Over(RectTransform rt)
        {
            return rt != null && rt.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(rt, Pos, null);
        }

        // A panel counts as hovered a little past its edge.
        public static bool OverPanel(RectTransform rt)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy)
            {
                return false;
            }
            // False when the point cannot be mapped into the rect's plane.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Pos, null, out var local))
            {
                return false;
            }
            // Example: a panel 400 wide counts from 26 units past its left edge to 26 past its
            // right, 452 in all.
            const float pad = 26f;
            var r = rt.rect;
            return local.x >= r.xMin - pad && local.x <= r.xMax + pad && local.y >= r.yMin - pad && local.y <= r.yMax + pad;
        }

        // Where the cursor starts: the selected slot of the active grid, else the active group's selected element,
        // its default element, or the group itself. Without any of these it stays in the middle of the screen.
        private static bool Focus(InventoryGui gui, out Vector2 at)
        {
            // The fallback, left in place when no focus is found below.
            at = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            RectTransform focus = null;

            var bag = gui.m_playerGrid;
            var chest = gui.IsContainerOpen() ? gui.ContainerGrid : null;
            if (bag != null && bag.m_uiGroup != null && bag.m_uiGroup.IsActive)
            {
                focus = bag.GetGamepadSelectedElement();
            }
            else if (chest != null && chest.m_uiGroup != null && chest.m_uiGroup.IsActive)
            {
                focus = chest.GetGamepadSelectedElement();
            }
            else
            {
                int group = gui.ActiveGroup;
                var handler = gui.m_uiGroups != null && group >= 0 && group < gui.m_uiGroups.Length ? gui.m_uiGroups[group] : null;
                var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (handler != null)
                {
                    if (current != null && current.transform.IsChildOf(handler.transform))
                    {
                        focus = current.transform as RectTransform;
                    }
                    else if (handler.m_defaultElement != null)
                    {
                        focus = handler.m_defaultElement.transform as RectTransform;
                    }
                    else
                    {
                        focus = handler.transform as RectTransform;
                    }
                }
            }

            if (focus == null)
            {
                return false;
            }
            focus.GetWorldCorners(corners);
            at = (corners[0] + corners[2]) * 0.5f;
            return true;
        }

        public static void Step(InventoryGui gui)
        {
            if (!Plugin.CursorEnabled.Value)
            {
                Stop();
                return;
            }

            var stick = ZInput.GetJoyLeftStick();
            float n = stick.magnitude;

            // Wait for the stick to be taken up before taking over the selection.
            if (!On)
            {
                // A larger dead zone to start than the 0.15 used to move, so a resting stick does
                // not take over.
                if (n < 0.35f)
                {
                    return;
                }
                On = true;
                OverButton = Outside = OffGrid = false;
                travel = 0f;
                // The return is ignored: with no focus the cursor starts mid-screen.
                Focus(gui, out Pos);
                // Taken now so the group already active is not read as a switch on the next frame.
                lastGroup = gui.ActiveGroup;
            }
            else
            {
                // The d-pad takes over: the cursor gets out of its way.
                if (Core.RawHeld("JoyDPadLeft") || Core.RawHeld("JoyDPadRight") || Core.RawHeld("JoyDPadUp") || Core.RawHeld("JoyDPadDown"))
                {
                    Stop();
                    return;
                }
                if (Core.RawDown("JoyTabLeft") || Core.RawDown("JoyTabRight") || Core.RawDown("JoyLBumper") || Core.RawDown("JoyRBumper"))
                {
                    // Only the press frame is noted; the group may change a few frames later.
                    bumperFrame = Time.frameCount;
                }

                // A bumper switched the active group: the cursor moves to the new group.
                if (gui.ActiveGroup != lastGroup && Time.frameCount - bumperFrame <= 3)
                {
                    // Group changes more than 3 frames after a bumper, such as those the cursor
                    // makes itself, leave the cursor where it is.
                    Focus(gui, out Pos);
                    travel = 0f;
                }
            }

            // A target asks for the slow precise speed; away from one the speed eases up to the travel speed.
            float dt = Time.unscaledDeltaTime;
            if (n > 0.15f)
            {
                // Over a target or panel the easing restarts; elsewhere it reaches full travel
                // speed after 0.18 s of motion.
                travel = overTarget || inPanel ? 0f : Mathf.Min(1f, travel + dt / 0.18f);
                float baseSpeed = overTarget ? Plugin.CursorSlotSpeed.Value : inPanel ? Plugin.CursorPanelSpeed.Value
                    : Mathf.Lerp(Plugin.CursorPanelSpeed.Value, Plugin.CursorTravelSpeed.Value, travel);

                // Speeds are in pixels per second at a 1080 pixel high screen.
                float speed = baseSpeed * (Screen.height / 1080f) * Mathf.Pow(Mathf.Min(1f, n), 1.6f);
                // The magnitude enters only through the power curve. Example: speed 600 on a 1440
                // high screen with the stick half out gives 600 × 1.333 × 0.5^1.6 ≈ 264 pixels per
                // second.
                Pos += stick / n * speed * dt;

                // Kept 4 pixels inside the screen edges.
                Pos.x = Mathf.Clamp(Pos.x, 4f, Screen.width - 4f);
                Pos.y = Mathf.Clamp(Pos.y, 4f, Screen.height - 4f);
            }
            else
            {
                // Letting go of the stick restarts the easing from the panel speed.
                travel = 0f;
            }

            // The slot under the cursor, in the bag first and then in the open container.
            InventoryGrid grid = null;
            var slot = new Vector2i();
            // Stops after the bag once it yields a slot, so the bag wins where the two grids
            // overlap.
            for (var pass = 0; pass < 2 && grid == null; ++pass)
            {
                var g = pass == 0 ? gui.m_playerGrid
                    : gui.IsContainerOpen() ? gui.ContainerGrid : null;
                if (g == null || !g.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // The element list is private; a grid without one is skipped.
                if (!(F_elements.GetValue(g) is List<InventoryElement> elements))
                {
                    continue;
                }
                foreach (var el in elements)
                {
                    if (el != null && Over(el.transform as RectTransform))
                    {
                        grid = g;
                        slot = el.Position;
                        break;
                    }
                }

                // In a gap between slots: the nearest slot is taken while it is only a few pixels away.
                if (grid != null)
                {
                    continue;
                }
                float best = float.MaxValue;
                InventoryElement near = null;
                foreach (var el in elements)
                {
                    if (el == null)
                    {
                        continue;
                    }
                    if (!(el.transform is RectTransform rt) || !rt.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    rt.GetWorldCorners(corners);
                    // Distance from the cursor to the slot's rect along each axis, zero inside its
                    // span.
                    float dx = Mathf.Max(Mathf.Max(corners[0].x - Pos.x, Pos.x - corners[2].x), 0f);
                    float dy = Mathf.Max(Mathf.Max(corners[0].y - Pos.y, Pos.y - corners[2].y), 0f);
                    // The larger axis distance, so the reach is a square band around each slot.
                    float d = Mathf.Max(dx, dy);
                    if (d < best)
                    {
                        best = d;
                        near = el;
                    }
                }
                // 5 units scaled by the slot's world scale, so the reach follows the UI size; the
                // 0.01 floor keeps a zero scale from shrinking it to nothing. Example: at scale 2,
                // up to 10 pixels.
                if (near != null && best <= 5f * Mathf.Max(0.01f, near.transform.lossyScale.y))
                {
                    grid = g;
                    slot = near.Position;
                }
            }

            // Cleared every frame, so Click and OverThis see only a button found on this frame.
            hover = null;

            if (grid != null)
            {
                OffGrid = Outside = false;
                grid.SetGamepadSelection(slot);

                // The grid under the cursor becomes the active group.
                if (grid.m_uiGroup != null && !grid.m_uiGroup.IsActive && M_SetActiveGroup != null)
                {
                    M_SetActiveGroup.Invoke(gui, new object[] { grid.m_uiGroup, false });
                }

                var selectedSlot = grid.GetGamepadSelectedElement();
                var selectable = selectedSlot != null ? selectedSlot.GetComponent<Selectable>() : null;
                // Selected only when it changes, not every frame.
                if (selectable != null && selected != selectable)
                {
                    selectable.Select();
                    selected = selectable;
                }
            }
            else
            {
                OffGrid = true;
                hover = FindButton(gui);

                if (hover != null && hover != selected)
                {
                    hover.Select();
                    selected = hover;
                }
                else if (hover == null)
                {
                    // With nothing under the cursor the previous selection gives way to the parked
                    // element.
                    Park(gui);
                }
            }

            // Panels ask for the slower speed even between their slots and buttons.
            inPanel = grid != null || OverPanel(gui.m_player) || OverPanel(gui.m_container) || OverPanel(gui.m_crafting) || OverPanel(gui.m_info);

            // The grid whose panel the cursor is over, off any slot and button: the container's, else the bag's.
            PanelGrid = null;
            if (grid == null && hover == null)
            {
                if (gui.IsContainerOpen() && OverPanel(gui.m_container))
                {
                    PanelGrid = gui.ContainerGrid;
                }
                else if (OverPanel(gui.m_player))
                {
                    PanelGrid = gui.m_playerGrid;
                }
            }

            // Outside is on nothing at all: not on the grid, not on a button, not on any panel.
            Outside = OffGrid && hover == null && !inPanel;
            // Recorded after any switch the cursor made itself, so the next Step does not treat it
            // as a bumper switch.
            lastGroup = gui.ActiveGroup;

            OverButton = hover != null;

            overTarget = grid != null || hover != null;

            // Lit where a click would do something: on a button, or on a slot with something for it to take or put down.
            bool dragging = F_dragGo.GetValue(gui) is GameObject drag && drag != null;
            onSomething = hover != null || (grid != null && (dragging || (grid.GetInventory() != null && grid.GetInventory().GetItemAt(slot.x, slot.y) != null)));

            Draw(gui);
        }

        // The smallest button or toggle under the cursor on the open screen, gathered rather than named, so buttons
        // added by anyone are found too. The list is refreshed twice a second.
        private static Selectable FindButton(InventoryGui gui)
        {
            // Gathered again when stale, so buttons that appear or vanish are picked up within
            // half a second.
            if (buttons == null || Time.unscaledTime > buttonsAt)
            {
                buttons = gui.GetComponentsInChildren<Selectable>(false);
                buttonsAt = Time.unscaledTime + 0.5f;
            }
            Selectable smallest = null;
            float best = float.MaxValue;
            foreach (var s in buttons)
            {
                // Destroyed entries compare equal to null and are skipped until the next gather.
                if (s == null || !(s is Button || s is Toggle) || !s.isActiveAndEnabled || !s.IsInteractable())
                {
                    continue;
                }
                // Own elements, slots and the drop button are left out.
                if (s.name.StartsWith("cp_") || s.GetComponentInParent<InventoryElement>() != null || s == gui.m_dropButton)
                {
                    continue;
                }
                if (!(s.transform is RectTransform rt) || !Over(rt))
                {
                    continue;
                }
                // The smallest area wins, so a button inside a larger one is picked over it.
                float area = Mathf.Abs(rt.rect.width * rt.rect.height);
                if (area < best)
                {
                    smallest = s;
                    best = area;
                }
            }
            return smallest;
        }

        // Whether the cursor is over this button.
        public static bool OverThis(Selectable s)
        {
            // True only for the button found on the current Step.
            return s != null && hover == s;
        }

        // Over nothing the selection parks on an element that does nothing, so the rest of the screen shows nothing selected.
        private static void Park(InventoryGui gui)
        {
            // Cleared so that moving back onto the same button selects it again.
            selected = null;
            if (EventSystem.current == null)
            {
                return;
            }
            if (parked == null)
            {
                // Built once, with the cp_ prefix of the cursor's own elements.
                parked = new GameObject("cp_nothing", typeof(RectTransform));
                var s = parked.AddComponent<Selectable>();
                // No transition and no navigation: selecting it changes nothing on screen and
                // navigation input does not move off it.
                s.transition = Selectable.Transition.None;
                var nav = new Navigation();
                nav.mode = Navigation.Mode.None;
                s.navigation = nav;
                ((RectTransform)parked.transform).sizeDelta = Vector2.zero;
            }

            // Parked under the active group, else under the screen itself.
            int group = gui.ActiveGroup;
            Transform parent = (gui.m_uiGroups != null && group >= 0 && group < gui.m_uiGroups.Length && gui.m_uiGroups[group] != null)
                ? gui.m_uiGroups[group].transform : gui.transform;
            // Moved only when the active group changes; the layer follows the new parent.
            if (parked.transform.parent != parent)
            {
                parked.transform.SetParent(parent, false);
                parked.layer = parent.gameObject.layer;
            }
            if (EventSystem.current.currentSelectedGameObject != parked)
            {
                EventSystem.current.SetSelectedGameObject(parked);
            }
        }

        private static void Unpark()
        {
            if (parked != null && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == parked)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        // Presses what the cursor is over, and makes its group the active one.
        public static void Click(InventoryGui gui)
        {
            if (hover == null)
            {
                return;
            }
            // Looked up before the press, so it is the group the button sat in when pressed.
            var group = hover.GetComponentInParent<UIGroupHandler>();
            if (hover is Button b)
            {
                b.onClick.Invoke();
            }
            else if (hover is Toggle t)
            {
                // Setting isOn raises the toggle's value-changed event, as a real click would.
                t.isOn = !t.isOn;
            }
            if (group != null && !group.IsActive && M_SetActiveGroup != null)
            {
                M_SetActiveGroup.Invoke(gui, new object[] { group, false });
            }
            // Taken after the press, so a group change it caused is not read as a bumper switch.
            lastGroup = gui.ActiveGroup;
        }

        // Drops the dragged item, as a click outside the panels does.
        public static void Drop(InventoryGui gui)
        {
            // Does nothing when the game method could not be found.
            if (M_OnDropOutside != null)
            {
                M_OnDropOutside.Invoke(gui, null);
            }
        }

        // Carries the dragged item's ghost along with the cursor, its icon set a little below and right of the cursor.
        public static void FollowDrag(InventoryGui gui)
        {
            if (!On)
            {
                return;
            }
            if (!(F_dragGo.GetValue(gui) is GameObject ghost) || ghost == null)
            {
                return;
            }
            var icon = ghost.transform.Find("icon");
            var grip = Vector3.zero;
            if (icon != null)
            {
                ((RectTransform)icon).GetWorldCorners(corners);
                // Offset from the icon's centre to the ghost's pivot, so the icon's centre, not
                // the pivot, lands at the grip point.
                grip = ghost.transform.position - (corners[0] + corners[2]) * 0.5f;
            }

            float scale = Screen.height / 1080f;
            // Example: on a 1080 high screen the icon's centre sits 14 pixels right of and 14
            // below the cursor.
            ghost.transform.position = new Vector3(Pos.x + 14f * scale, Pos.y - 14f * scale, ghost.transform.position.z) + new Vector3(grip.x, grip.y, 0f);
        }

        // How far a button's hold has gone, shown in place of the ring. Zero is not held at all.
        public static void ShowHold(float progress)
        {
            // Does nothing until Draw has built the cursor.
            if (root == null || curFill == null)
            {
                return;
            }
            bool held = progress > 0f;
            // Images are switched only when the held state changes; the ring and dot show exactly
            // while nothing is held.
            if (curRing.enabled == held)
            {
                curRing.enabled = curDot.enabled = !held;
                curTrack.enabled = curFill.enabled = held;
            }
            // From 0 to 1, the share of the circle filled from the top, clockwise.
            curFill.fillAmount = progress;
        }

        private static void Draw(InventoryGui gui)
        {
            // Built once under the screen and kept; Stop and Pause only hide it.
            if (root == null)
            {
                var middle = new Vector2(0.5f, 0.5f);
                root = Hints.New("ControllerPro_Cursor", gui.transform);
                Hints.Place(root, middle, middle, middle, Vector2.zero, new Vector2(30f, 30f));

                var shade = Hints.Img(Hints.New("shade", root.transform), Hints.Ring(), new Color(0f, 0f, 0f, 0.7f));
                Hints.Place(shade.gameObject, middle, middle, middle, Vector2.zero, new Vector2(30f, 30f));
                curRing = Hints.Img(Hints.New("ring", root.transform), Hints.Ring(), Color.white);
                Hints.Place(curRing.gameObject, middle, middle, middle, Vector2.zero, new Vector2(26f, 26f));
                curDot = Hints.Img(Hints.New("dot", root.transform), Hints.Disc(), Color.white);
                Hints.Place(curDot.gameObject, middle, middle, middle, Vector2.zero, new Vector2(5f, 5f));

                // A faint ring, and a ring filled with the progress, starting at the top and going clockwise.
                curTrack = Hints.Img(Hints.New("holdTrack", root.transform), Hints.Ring(), new Color(1f, 1f, 1f, 0.25f));
                Hints.Place(curTrack.gameObject, middle, middle, middle, Vector2.zero, new Vector2(26f, 26f));
                curFill = Hints.Img(Hints.New("holdFill", root.transform), Hints.Ring(), Color.white);
                Hints.Place(curFill.gameObject, middle, middle, middle, Vector2.zero, new Vector2(26f, 26f));
                curFill.type = Image.Type.Filled;
                curFill.fillMethod = Image.FillMethod.Radial360;
                curFill.fillOrigin = (int)Image.Origin360.Top;
                curFill.fillClockwise = true;
                curTrack.enabled = curFill.enabled = false;
            }
            root.SetActive(true);

            // Drawn last, so it shows over everything else on the screen.
            root.transform.SetAsLastSibling();
            // Only x and y follow the cursor; z is kept.
            root.transform.position = new Vector3(Pos.x, Pos.y, root.transform.position.z);

            // hoverK carries the easing state from frame to frame.
            CursorLook.Hover(root, ref hoverK, onSomething);
        }
    }
}
