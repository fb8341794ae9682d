using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    /// <summary>
    /// The game's own hotbar (its item slots and the equipped shortcuts).
    /// Moved alone, to the left, the right or the centre, and put back in its own place when
    /// the layout no longer asks for it.
    /// Only its position changes; its order and what is in it are left alone.
    /// </summary>
    internal static class GameHotbar
    {
        private static bool hooked, moved, centred;
        private static RectTransform bar;
        private static RectTransform homeOf;
        private static Vector2 home;
        private static Rect drawn; // where its slots are now, in screen pixels

        private static void GoHome()
        {
            if (moved && bar != null && homeOf == bar && bar.anchoredPosition != home)
            {
                bar.anchoredPosition = home;
                Plugin.Log.LogInfo("Game hotbar: back to its own place");
            }
            moved = false;
        }

        /// <summary>Call once per frame, from the HUD.</summary>
        public static void Tick()
        {
            if (hooked) return;
            hooked = true;
            // After every canvas has been laid out for the frame and before any of them is drawn.
            Canvas.willRenderCanvases += Apply;
        }

        /// <summary>Where the slots are now, if the bar has been moved to the centre.</summary>
        public static bool CentredRect(out float x0, out float x1, out float top)
        {
            x0 = drawn.xMin;
            x1 = drawn.xMax;
            top = drawn.yMax;
            return moved && centred;
        }

        private static void Apply()
        {
            try
            {
                Hud hud = Hud.instance;
                if (hud == null) return;

                if (bar == null)
                {
                    HotkeyBar hk = hud.GetComponentInChildren<HotkeyBar>(true);
                    bar = hk != null ? hk.transform as RectTransform : null;
                    moved = false;
                }
                if (bar == null) return;
                // A new bar object gets its own starting place recorded before it is ever moved.
                if (homeOf != bar)
                {
                    homeOf = bar;
                    home = bar.anchoredPosition;
                    moved = false;
                }

                bool on = Plugin.Enabled.Value && !ZInput.IsGamepadActive()
                       && Plugin.HudOnKbm.Value && Plugin.HudPreset.Value != "Vanilla"
                       && bar.gameObject.activeInHierarchy;
                float w;
                float top;
                if (!on || !MapPlace.PicGaps(out w, out top)) { GoHome(); return; }

                // Parent scale turns canvas units into screen pixels; the floor keeps the division
                // below from dividing by zero.
                float sc = bar.parent != null ? Mathf.Max(0.0001f, bar.parent.lossyScale.x) : 1f;
                // While unmoved, home follows wherever the game itself puts the bar, so going back
                // restores its latest own place.
                if (!moved) home = bar.anchoredPosition;

                // How far the bar has already been moved away from its own place.
                Vector2 already = (bar.anchoredPosition - home) * sc;
                // Bounds are measured as if the bar were still at home, by taking off the offset
                // already applied, so moving it each frame never feeds back into the next
                // measurement.
                float x0 = float.MaxValue, y0 = float.MaxValue;
                float x1 = float.MinValue, y1 = float.MinValue;
                foreach (Graphic g in bar.GetComponentsInChildren<Graphic>(false))
                {
                    // Hidden or almost transparent graphics are left out so they do not widen the
                    // measured area.
                    if (!g.enabled || g.color.a < 0.02f) continue;
                    g.rectTransform.GetWorldCorners(corners);
                    for (int i = 0; i < 4; i++)
                    {
                        x0 = Mathf.Min(x0, corners[i].x - already.x);
                        y0 = Mathf.Min(y0, corners[i].y - already.y);
                        x1 = Mathf.Max(x1, corners[i].x - already.x);
                        y1 = Mathf.Max(y1, corners[i].y - already.y);
                    }
                }
                // With nothing visible there is nothing to place, so the bar stays where it is.
                if (x0 == float.MaxValue) return;

                float width = x1 - x0;
                float gap = 24f * sc;
                float toX;
                string at = Plugin.HotbarAt;
                if (at == "Center") toX = Screen.width * 0.5f - width * 0.5f;
                else if (at == "Left") toX = w;
                else
                {
                    toX = Screen.width - w - width;
                    Minimap m = Minimap.instance;
                    // Left of the small map, where it is shown at the bottom.
                    if (Plugin.MinimapBottom && !MapPlace.Hidden && m != null && m.m_mapImageSmall != null && m.m_mapImageSmall.gameObject.activeInHierarchy)
                    {
                        m.m_mapImageSmall.rectTransform.GetWorldCorners(corners);
                        // Corner 0 is the map's bottom-left, so the bar's right edge ends a gap
                        // left of the map.
                        toX = corners[0].x - gap - width;
                    }
                }

                // Example: toX 500, x0 300, top 80, y0 20 give want (200, 60); with sc 2 the bar
                // moves by (100, 30) from home.
                Vector2 want = new Vector2(toX - x0, top - y0);
                Vector2 pos = home + want / sc;
                if (bar.anchoredPosition != pos) bar.anchoredPosition = pos;
                // This is the area after the move, which CentredRect reports.
                drawn = Rect.MinMaxRect(x0 + want.x, y0 + want.y, x1 + want.x, y1 + want.y);
                moved = true;
                centred = at == "Center";
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Game hotbar: " + e.Message);
            }
        }

        private static readonly Vector3[] corners = new Vector3[4];
    }
}
