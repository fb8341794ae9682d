using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ControllerPro
{
    [HarmonyPatch(typeof(Character), nameof(Character.ShowPickupMessage))]
    internal static class Patch_PickupMessage
    {
        /// <summary>
        /// Returning false skips vanilla's pop-up only for the local player while the feed is
        /// active. On an exception the error is logged and vanilla runs.
        /// </summary>
        private static bool Prefix(Character __instance, ItemDrop.ItemData item, int amount)
        {
            try
            {
                if (item != null && __instance == Player.m_localPlayer && PickupFeed.Active)
                {
                    PickupFeed.Add(item, amount);
                    return false;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pickup feed: " + e.Message); }
            return true;
        }
    }

    // Keeps vanilla's message text and icon clear of the vitals box in the
    // action-RPG preset by pushing them down as far as they would overlap it.
    internal static class MessageNudge
    {
        private const float Gap = 12f;
        private static readonly Nudge text = new Nudge();
        private static readonly Nudge icon = new Nudge();
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Converts world-space distances into the parent's local units. Without a parent the
        /// factor is 1.
        /// </summary>
        private static float ParentScale(Transform t)
        {
            return t.parent != null ? t.parent.lossyScale.y : 1f;
        }

        public static void Tick()
        {
            MessageHud mh = MessageHud.instance;
            if (mh == null || mh.m_messageText == null) return;
            RectTransform txt = mh.m_messageText.rectTransform;
            RectTransform ic = mh.m_messageIcon != null ? mh.m_messageIcon.rectTransform : null;
            RectTransform box = Plugin.PresetActionRpg ? Vitals.Box : null;
            float push = 0f;
            if (box != null)
            {
                float scale = Mathf.Max(0.0001f, txt.lossyScale.y);
                box.GetWorldCorners(corners);
                // Corner 0 is bottom-left, so this is the box's lower edge. The shared array is
                // then overwritten.
                float boxBottom = corners[0].y;
                // Tops as they stand without the current offset.
                txt.GetWorldCorners(corners);
                // The offset already applied is taken back out. Measuring the nudged position
                // would shrink the push on the very frame it took effect.
                float top = corners[1].y - text.Present(txt).y * ParentScale(txt);
                if (ic != null)
                {
                    ic.GetWorldCorners(corners);
                    top = Mathf.Max(top, corners[1].y - icon.Present(ic).y * ParentScale(ic));
                }
                // Example: with top 700, box bottom 710 and a 12-unit gap, over = 700 − 698 = 2,
                // so both move down 2.
                float over = top - (boxBottom - Gap * scale);
                if (over > 0f) push = over;
            }
            // This runs even with no push, so the offsets return to zero when the preset is off or
            // the box is absent.
            text.Set(txt, new Vector2(0f, -push / Mathf.Max(0.0001f, ParentScale(txt))));
            if (ic != null) icon.Set(ic, new Vector2(0f, -push / Mathf.Max(0.0001f, ParentScale(ic))));
        }
    }

    // With the feed on, the local player's "$msg_dropped" top-left message is
    // suppressed.
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    internal static class Patch_DropMessage
    {
        private static bool Prefix(Player __instance, MessageHud.MessageType type, string msg)
        {
            try
            {
                // Only top-left messages beginning with the dropped token are swallowed, and only
                // for the local player.
                if (type == MessageHud.MessageType.TopLeft && msg != null
                    && msg.StartsWith("$msg_dropped", StringComparison.Ordinal)
                    && __instance == Player.m_localPlayer && PickupFeed.Active)
                    return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Drop message: " + e.Message); }
            return true;
        }
    }

    // Pickups as a feed at the right edge: rows stack up from the bottom,
    // newest first, each over a band sized to its text. The newest row takes
    // the highlight colour.
    internal static class PickupFeed
    {
        private class Entry
        {
            public string key;       // item name token - the stacking key
            public string name;      // localized
            public Sprite icon;
            public int n;
            public float at;
        }
        /// <summary>
        /// This caps both the entries kept and the rows built.
        /// </summary>
        private const int Max = 5;
        private const float MapClear = 40f;
        private const float Life = 4f;
        private const float Fade = 0.4f;
        private const float Gap = 4f;
        private const float Clear = 12f;  // buffer around clutter, in pixels (× scale)
        private const float IconGap = 6f;  // icon-to-text space
        /// <summary>
        /// Room() is recomputed at most every 0.2 s.
        /// </summary>
        private const float Measure = 0.2f;
        private const float IconScale = 0.7f;
        private const float TextScale = 0.8f;
        private const float Pad = 4f;

        private static readonly List<Entry> entries = new List<Entry>();
        private static GameObject root;

        private class Row
        {
            public RectTransform rt;
            public TMP_Text text;
            public Image icon, band, flash;
            public string shown;
            public float bandW;
        }
        private static readonly Row[] rows = new Row[Max];
        // Measured from vanilla's own message icon at runtime.
        private static float iconSize = 22f;
        private static float measuredAt = -1f;
        /// <summary>
        /// The extra band width past the content, which the ramp fades across.
        /// </summary>
        private const float BandFade = 48f;
        private const float BandAlpha = 0.8f;  // minimum band opacity
        private static Color bandColor = new Color(0f, 0f, 0f, 0.55f);
        private static Color highlight = new Color(1f, 0.8f, 0.3f);
        private static Color plain = Color.white;

        /// <summary>
        /// The feed is off when the layout is off, when FeedStyle is "Vanilla", or when there is no
        /// HUD.
        /// </summary>
        public static bool Active { get { return Plugin.LayoutOn && Plugin.FeedStyle.Value != "Vanilla" && Hud.instance != null; } }

        private const float SlideIn = 0.2f;   // new rows arrive from the right
        private const float SlideDist = 40f;

        public static void Add(ItemDrop.ItemData item, int amount)
        {
            string key = item.m_shared.m_name;
            // Entries stack by the shared name token, so the same item type merges however it was
            // picked up.
            Entry prior = entries.Find(x => x.key == key);
            Entry e;
            if (prior != null)
            {
                entries.Remove(prior);  // bob to the top, as vanilla does
                e = prior;
                // Amounts add up. Icon and name stay as they were on the first pickup.
                e.n += amount;
            }
            else
            {
                e = new Entry { key = key, n = amount, icon = item.GetIcon(),
                    name = Localization.instance != null ? Localization.instance.Localize(key) : key };
            }
            e.at = Time.unscaledTime;  // every pickup renews the entry's time
            entries.Add(e);
            while (entries.Count > Max) entries.RemoveAt(0);  // oldest goes first
        }

        // A 64x2 white sprite whose alpha eases in along x; with both, it rises
        // and falls again, peaking in the middle.
        private static Sprite Ramp(bool both)
        {
            Color32[] px = new Color32[128];  // two identical rows of 64
            for (int i = 0; i < 64; i++)
            {
                // Smoothstep over t. With both set, t first folds into a triangle. For example, i
                // = 16 gives t ≈ 0.254 and alpha ≈ 0.16.
                float t = i / 63f;
                float e = both ? 1f - Mathf.Abs(t * 2f - 1f) : t;
                e = e * e * (3f - 2f * e);
                px[i] = px[64 + i] = new Color(1f, 1f, 1f, e);
            }
            // Clamp stops the ends sampling across to the opposite edge.
            Texture2D tex = new Texture2D(64, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            // No mipmaps are generated. The second argument releases the CPU-side pixel copy, so
            // the texture can't be read back.
            tex.Apply(false, true);
            // The texture is kept out of the scene and is not unloaded with it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return Sprite.Create(tex, new Rect(0, 0, 64, 2), new Vector2(0.5f, 0.5f), 100f);
        }

        private static void Build(Hud h)
        {
            MessageHud mh = MessageHud.instance;
            // Falls back to the HUD's hover-name text when the message text is missing.
            TMP_Text refText = mh != null && mh.m_messageText != null ? mh.m_messageText : h.m_hoverName;
            if (mh != null && mh.m_messageIcon != null)
            {
                float s = mh.m_messageIcon.rectTransform.rect.height;  // vanilla's own size
                // Only a plausible size (8–128) is accepted, scaled by 0.7 and rounded. For
                // example, 32 becomes 22. Otherwise 22 stays.
                if (s > 8f && s < 128f) iconSize = Mathf.Round(s * IconScale);
            }
            // Band colour from the stamina bar's own "darken" backdrop.
            Image darken = null;
            if (h.m_staminaBar2Root != null)
                foreach (Image im in h.m_staminaBar2Root.GetComponentsInChildren<Image>(true))
                    if (im.name == "darken") { darken = im; break; }
            if (darken != null) bandColor = darken.color;
            // The band is never fainter than 0.8 alpha, whatever the backdrop's own alpha.
            bandColor.a = Mathf.Max(bandColor.a, BandAlpha);
            // One fade-in ramp shared by bands and flashes, made once and kept for every rebuild.
            if (rampOne == null) rampOne = Ramp(false);
            // Highlight takes the colour of the Forsaken power's cooldown text when present.
            if (h.m_gpCooldown != null) highlight = h.m_gpCooldown.color;
            if (refText != null) plain = refText.color;
            root = Hints.New("ControllerPro_PickupFeed", h.m_rootObject.transform);
            // A zero-size root at the bottom-left. Rows are positioned in world space in Tick().
            Hints.Place(root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            for (int i = 0; i < Max; i++)
            {
                Row slot = new Row();
                GameObject ro = Hints.New("row" + i, root.transform);
                // Row height is the icon plus padding on both sides, e.g. 22 + 8 = 30.
                slot.rt = Hints.Place(ro, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(400f, iconSize + Pad * 2));
                slot.band = Hints.Img(Hints.New("band", ro.transform), rampOne, bandColor);
                slot.band.raycastTarget = false;
                // Created after the band, so the flash draws above it and below the icon and text.
                slot.flash = Hints.Img(Hints.New("flash", ro.transform), rampOne, Color.clear);  // arrival flash layer
                slot.icon = Hints.Img(Hints.New("icon", ro.transform), null, Color.white);
                slot.icon.preserveAspect = true;
                slot.icon.raycastTarget = false;
                slot.text = Hints.Text(Hints.New("text", ro.transform), refText,
                    (refText != null ? refText.fontSize : 18f) * TextScale, plain, TextAlignmentOptions.MidlineRight);
                if (refText != null) { slot.text.fontSharedMaterial = refText.fontSharedMaterial; slot.text.fontStyle = refText.fontStyle; }
                slot.text.enableWordWrapping = false;
                slot.text.raycastTarget = false;
                rows[i] = slot;
            }
            Plugin.Log.LogInfo("Pickup feed: text like '" + (refText != null ? refText.name : "-") + "' size " + (refText != null ? refText.fontSize : 0f) + ", icon " + iconSize + ", highlight " + highlight);
        }

        private static readonly Vector3[] c4 = new Vector3[4];

        /// <summary>
        /// Gives the world-space union of a transform's visible graphics. Returns false when it is
        /// inactive, when its own CanvasGroup is under 0.05 alpha, or when nothing is visible.
        /// </summary>
        private static bool Drawn(Transform t, out Rect r)
        {
            r = default(Rect);
            if (t == null || !t.gameObject.activeInHierarchy) return false;
            CanvasGroup cg = t.GetComponent<CanvasGroup>();
            if (cg != null && cg.alpha < 0.05f) return false;
            float l = float.MaxValue, b = float.MaxValue, rr = float.MinValue, tt = float.MinValue;
            foreach (Graphic g in t.GetComponentsInChildren<Graphic>(false))
            {
                if (!g.enabled || g.color.a < 0.02f || g.canvasRenderer.GetAlpha() < 0.02f) continue;
                // The feed's own rows would otherwise push its column around.
                if (root != null && g.transform.IsChildOf(root.transform)) continue;  // ignore our own drawing
                g.rectTransform.GetWorldCorners(c4);
                l = Mathf.Min(l, c4[0].x); b = Mathf.Min(b, c4[0].y); rr = Mathf.Max(rr, c4[2].x); tt = Mathf.Max(tt, c4[2].y);
            }
            // The bounds still hold their sentinel, so no graphic qualified.
            if (l == float.MaxValue) return false;
            r = Rect.MinMaxRect(l, b, rr, tt);
            return true;
        }

        // Column bounds: floor (bottom clip) and ceiling (top clip). Rows grow up
        // from the floor. The right edge keeps the minimap's gap to the screen edge,
        // and drawn HUD blocks on the right push the floor up or the ceiling down.
        private static float edgeX;
        private static void Room(Hud h, float scale)
        {
            // The clearance for ordinary blocks is 12 px at the root's scale.
            float clear = Clear * scale;
            float sw = Screen.width, sh = Screen.height;
            List<Transform> drawn = new List<Transform>();
            List<Transform> peripheral = new List<Transform>();  // these keep the wider minimap clearance
            Minimap mm = Minimap.instance;
            // The minimap counts as an obstacle only while MapPlace has not hidden it.
            if (mm != null && mm.m_mapImageSmall != null && !MapPlace.Hidden)
            { drawn.Add(mm.m_mapImageSmall.transform); peripheral.Add(mm.m_mapImageSmall.transform); }
            KeyHints kh = KeyHints.instance;
            if (kh != null)
                foreach (GameObject g in new GameObject[] { kh.m_combatHints, kh.m_buildHints })
                { if (g != null) { drawn.Add(g.transform); peripheral.Add(g.transform); } }
            {
                RectTransform fbox = Favorites.HudBox;
                if (fbox != null) drawn.Add(fbox);
                if (h.m_statusEffectListRoot != null) drawn.Add(h.m_statusEffectListRoot);
                if (Buffs.Box != null) drawn.Add(Buffs.Box);  // clutter - clip beside, not under
            }
            float minX = 30f * scale;  // minimap absent or stowed: fixed margin
            if (mm != null && mm.m_mapImageSmall != null && mm.m_mapImageSmall.gameObject.activeInHierarchy)
            {
                mm.m_mapImageSmall.rectTransform.GetWorldCorners(c4);
                float gap = sw - c4[2].x;
                // Example: screen 1920, map right edge 1890, gap 30, so the margin is 30. A gap of
                // 384 (20%) or more, or a negative one, keeps 30 × scale.
                if (gap >= 0f && gap < sw * 0.2f) minX = gap;  // else minimap elsewhere - no gap to use
            }
            edgeX = sw - minX;
            // The floor and ceiling take the same margin as the right edge.
            floorY = minX;
            ceilY = sh - minX;
            Rect r;
            foreach (Transform t in drawn)
            {
                if (!Drawn(t, out r)) continue;
                // Blocks ending left of 70% of the width are ignored, e.g. 1344 px on a 1920
                // screen.
                if (r.xMax <= sw * 0.7f) continue;  // entirely left of the feed's column
                // Peripheral blocks keep 40 px × scale. All others keep the ordinary clearance.
                float room = peripheral.Contains(t) ? MapClear * scale : clear;
                // Each block clips only its own half of the screen.
                if (r.center.y < sh * 0.5f) floorY = Mathf.Max(floorY, r.yMax + room);  // bottom lane
                else ceilY = Mathf.Min(ceilY, r.yMin - room);                           // top lane
            }
        }
        private static float floorY, ceilY;
        private static Sprite rampOne;  // fade-in ramp, 64px

        public static void Tick()
        {
            Hud h = Hud.instance;
            float now = Time.unscaledTime;
            // Entries expire 4 s after their last pickup, whether shown or not.
            entries.RemoveAll(x => now - x.at >= Life);
            bool show = Active && Player.m_localPlayer != null && !Hud.IsUserHidden()
                && !Plugin.BagCovers && !Minimap.IsOpen() && entries.Count > 0;
            if (!Active) entries.Clear();  // toggled off: nothing lingers to reappear
            if (!show)
            {
                if (root != null && root.activeSelf) root.SetActive(false);
                return;
            }
            // The feed is built lazily, and rebuilt when the root is gone or detached.
            if (root == null || root.transform.parent == null) Build(h);
            if (!root.activeSelf) root.SetActive(true);
            // The root is made the last child so the feed draws over the rest of the HUD root.
            root.transform.SetAsLastSibling();

            // Clips are measured in screen pixels at the feed root's scale.
            float scale = Mathf.Max(0.01f, root.transform.lossyScale.y);
            if (now - measuredAt >= Measure || measuredAt < 0f)
            {
                measuredAt = now;
                Room(h, scale);
            }
            float rowPx = (iconSize + Pad * 2) * scale;
            float gapPx = Gap * scale;
            // The +gap allows for n rows needing only n − 1 gaps. For example, (900 + 4) / (30 +
            // 4) = 26 rows, clamped to 5. A negative room gives 0.
            int fit = Mathf.Clamp(Mathf.FloorToInt((ceilY - floorY + gapPx) / (rowPx + gapPx)), 0, Max);
            int show_n = Mathf.Min(fit, entries.Count);
            for (int i = 0; i < Max; i++)
            {
                Row row = rows[i];
                bool vis = i < show_n;
                if (row.rt.gameObject.activeSelf != vis) row.rt.gameObject.SetActive(vis);
                if (!vis) continue;
                Entry e = entries[entries.Count - 1 - i];  // i=0 is the newest
                string content = e.name + "  x" + e.n;
                // Layout is redone only when the text changes. Colour and position are updated
                // every frame.
                if (row.shown != content)
                {
                    row.shown = content;
                    row.text.text = content;
                    row.icon.sprite = e.icon;
                    float tw = row.text.GetPreferredValues(content).x;
                    Vector2 rc = new Vector2(1f, 0.5f);
                    Hints.Place(row.icon.gameObject, rc, rc, rc, new Vector2(-Pad, 0), new Vector2(iconSize, iconSize));
                    row.text.alignment = TextAlignmentOptions.MidlineRight;
                    Hints.Place(row.text.gameObject, rc, rc, rc, new Vector2(-(Pad + iconSize + IconGap), 0), new Vector2(360f, iconSize));
                    // Example: 4 + 22 + 6 + 100 (text) + 4 + 48 = 184.
                    row.bandW = Pad + iconSize + IconGap + tw + Pad + BandFade;  // band outruns the content so its ramp fades out past it
                    Hints.Place(row.band.gameObject, rc, rc, rc, Vector2.zero, new Vector2(row.bandW, iconSize + Pad * 2));
                }
                // The newest row takes the highlight colour.
                Color col = i == 0 ? highlight : plain;
                float age = now - e.at;
                float slide = Mathf.Clamp01(age / SlideIn);               // rows arrive from the right
                // Cubic ease-out. At age 0.1 s, slide is 0.5 and ease is 0.875.
                float ease = 1f - (1f - slide) * (1f - slide) * (1f - slide);
                // Opacity fades over the last 0.4 s. At age 3.8 it is (4 − 3.8) / 0.4 = 0.5.
                float a = Mathf.Min(Mathf.Clamp01((Life - age) / Fade), ease);  // arrival carries the opacity in
                col.a *= a;
                row.text.color = col;
                row.icon.color = new Color(1f, 1f, 1f, a);
                Color bc = bandColor;
                bc.a *= a;
                row.band.color = bc;
                // The band extends past the column's right edge to the screen edge.
                float extend = Mathf.Max(0f, (Screen.width - edgeX) / scale);
                RectTransform bandRt = row.band.rectTransform;
                Vector2 bandPos = new Vector2(extend, 0f);
                Vector2 bandSize = new Vector2(row.bandW + extend, iconSize + Pad * 2);
                // Values are assigned only when they differ, so unchanged rows are not re-laid-out
                // each frame.
                if (bandRt.anchoredPosition != bandPos) bandRt.anchoredPosition = bandPos;
                if (bandRt.sizeDelta != bandSize) bandRt.sizeDelta = bandSize;
                // The flash layer takes the band's geometry.
                RectTransform fr = row.flash.rectTransform;
                fr.anchorMin = bandRt.anchorMin; fr.anchorMax = bandRt.anchorMax; fr.pivot = bandRt.pivot;
                if (fr.anchoredPosition != bandPos) fr.anchoredPosition = bandPos;
                if (fr.sizeDelta != bandSize) fr.sizeDelta = bandSize;
    // the arrival flash fades out over the favourites flash time
    float dur = Mathf.Max(0.05f, Plugin.FavFlash.Value > 0f ? Plugin.FavFlash.Value : 0.3f);
    // A repeat pickup renews the entry's time, which restarts the flash.
    float fp = Mathf.Clamp01((now - e.at) / dur);
    row.flash.color = new Color(1f, 1f, 1f, 0.32f * (1f - fp) * (1f - fp));
                // Rows stack up from the floor by row height; new rows slide in
                // from the right.
                row.rt.pivot = new Vector2(1f, 0f);
                // The x offset starts 40 px × scale right and eases to the edge. Y steps by row
                // plus gap, e.g. row 2 sits at the floor + 68 with 30 px rows and 4 px gaps.
                row.rt.position = new Vector3(edgeX + SlideDist * scale * (1f - ease), floorY + i * (rowPx + gapPx), row.rt.position.z);
            }
        }
    }
}
