using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    // While a hold is in progress on the gamepad-selected slot, a ring fills
    // clockwise over that slot.
    internal static class HoldMark
    {
        public static float Progress;
        public static InventoryGrid Grid;

        private static GameObject slotRing;
        private static Image fill;

        // When a hold completes, the ring stays full for a brief moment after the
        // progress has dropped back to zero.
        private static float lastR;
        private static float fullUntil;

        // The last grid keeps the ring on its slot through that brief full moment.
        private static InventoryGrid lastGrid;

        public static void Tick()
        {
            float r = InventoryGui.IsVisible() ? Progress : 0f;
            float now = Time.unscaledTime;
            // A hold that ends from 95% or more keeps the ring full for 0.15 s of unscaled time.
            // For example, progress falls from 0.97 to 0 at 10.00 s, so the ring shows full until
            // 10.15 s.
            if (r <= 0f && lastR >= 0.95f) fullUntil = now + 0.15f;
            // Any new progress cancels a pending full moment, so a fresh hold starts from its real
            // value.
            if (r > 0f) { fullUntil = 0f; lastGrid = Grid; }
            lastR = r;
            if (r <= 0f && now < fullUntil && InventoryGui.IsVisible())
            {
                r = 1f;
                // Grid may have been cleared when the hold ended. The remembered grid keeps a slot
                // to draw the full ring on.
                if (Grid == null) Grid = lastGrid;
            }
            // With the cursor on, the cursor shows the hold; otherwise the ring goes
            // on the selected slot.
            Cursor.ShowHold(Cursor.On ? r : 0f);
            RectTransform sel = !Cursor.On && r > 0f && Grid != null ? Grid.GetGamepadSelectedElement() : null;
            if (sel == null)
            {
                if (slotRing != null && slotRing.activeSelf) slotRing.SetActive(false);
                return;
            }
            if (slotRing == null)
            {
                Vector2 c = new Vector2(0.5f, 0.5f);
                slotRing = Hints.New("ControllerPro_SlotHold", sel);
                Image shade = Hints.Img(Hints.New("shade", slotRing.transform), Hints.Ring(), new Color(0f, 0f, 0f, 0.7f));
                Hints.Place(shade.gameObject, Vector2.zero, Vector2.one, c, Vector2.zero, new Vector2(4f, 4f));
                Image track = Hints.Img(Hints.New("track", slotRing.transform), Hints.Ring(), new Color(1f, 1f, 1f, 0.25f));
                Hints.Place(track.gameObject, Vector2.zero, Vector2.one, c, Vector2.zero, Vector2.zero);
                fill = Hints.Img(Hints.New("fill", slotRing.transform), Hints.Ring(), Color.white);
                Hints.Place(fill.gameObject, Vector2.zero, Vector2.one, c, Vector2.zero, Vector2.zero);
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Radial360;
                fill.fillOrigin = (int)Image.Origin360.Top;
                fill.fillClockwise = true;
            }
            // One ring is reused and moved under whichever slot is selected, rather than built per
            // slot.
            if (slotRing.transform.parent != sel) slotRing.transform.SetParent(sel, false);
            RectTransform rt = (RectTransform)slotRing.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            // The diameter is 60% of the slot's shorter side. For example, a 70x64 slot gives
            // 38.4.
            float d = Mathf.Min(sel.rect.width, sel.rect.height) * 0.6f;
            rt.sizeDelta = new Vector2(d, d);
            rt.anchoredPosition = Vector2.zero;
            // The ring is made the last child so it draws over the slot's own content.
            slotRing.transform.SetAsLastSibling();
            if (!slotRing.activeSelf) slotRing.SetActive(true);
            fill.fillAmount = r;
        }
    }
}
