using UnityEngine;

namespace ControllerPro
{
    // The game can write a layout over what a mod did in the same update, so a nudge as a bare
    // anchoredPosition write may vanish a frame later. The nudge is remembered instead, and
    // re-applied — but only while the position is the exact value the last apply left: the moment
    // the game writes again, the next reposition follows the new layout and the memory is dropped.
    internal class Nudge
    {
        RectTransform rt;
        Vector2 applied; bool has;
        public Vector2 Offset;                  // the shift currently wanted, to survive a resnap

        // The remembered shift for this target, or zero when the layout has moved on.
        public Vector2 Present(RectTransform target)
        {
            // Zero once the target has changed or the game has written a new position.
            return has && rt == target && target.anchoredPosition == applied ? Offset : default(Vector2);
        }

        // Shift the target from its real position (its current position with the last shift taken
        // back off) and remember it.
        public void Set(RectTransform target, Vector2 by)
        {
            if (target == null) return;
            // A new target drops the shift remembered for the old one.
            if (rt != target) { rt = target; has = false; Offset = default(Vector2); }
            Vector2 cur = rt.anchoredPosition;
            // The last shift is taken off only if the position is still what Set left. With base 0
            // and shift 10, a position of 10 gives back base 0. If the game has written 20, then
            // 20 is the new base.
            Vector2 kept = has && cur == applied ? cur - Offset : cur;
            Vector2 w = kept + by;
            // Skips writing an unchanged value.
            if (w != cur) rt.anchoredPosition = w;
            applied = w; Offset = by; has = true;
        }
    }

}
