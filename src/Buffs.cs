/*
 * Draws its own grid of status-effect cells in place of the game's list, which stays live but is
 * faded to alpha 0. Tick runs the whole cycle: it hides the native list, builds the root under the
 * HUD root when it is missing, picks a placement from BuffPos with fallbacks, and lays out one
 * pooled Cell per active native entry. Each cell is then styled by Look from Kind's reading of the
 * effect name, and Copy fills it from the native entry's icon, time text and cooldown image. Tick
 * sets floatNow and oneRowNow before Side, Pitch, Art and PerRow are read, so those follow the
 * last Tick. Off and Release undo the fade, and the frame, triangle and arrow sprites are
 * generated once and cached.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro;

// Activity HUD: our own box of food/status icons.
//   Default: the native plate behind each icon, a thin coloured frame and a mark.
//   Slim   : larger bare icon, a red arrow on harmful effects.
// The game's own list keeps running, but at alpha 0.
internal static class Buffs {
    /// <summary>
    /// Default cells are 34 units square on a 39 unit pitch, so neighbours sit 5 units apart.
    /// </summary>
    private const float BoxSide = 34f;
    private const float BoxPitch = 39f;

    /// <summary>
    /// Art of 32 in a 34 box leaves a one-unit margin of plate around the icon.
    /// </summary>
    private const float BoxArt = 32f;
    /// <summary>
    /// Horizontal gap from the minimap, and in Lift the clearance above the favourites box and the
    /// centred hotbar; both are multiplied by the world scale.
    /// </summary>
    private const float Gap = 16f;

    // Default style shrinks the time text to this share of its size.
    private const float BoxText = 0.75f;

    /// <summary>
    /// Slim cells: a 46 pitch on 45 sides leaves one unit between cells, with art nearly filling
    /// the cell.
    /// </summary>
    private const float FloatSide = 45f;
    private const float FloatPitch = 46f;
    private const float FloatArt = 43f;

    /// <summary>
    /// Row length in the default layout; PerRow swaps in 1000 so a single row holds every entry.
    /// </summary>
    private const int BoxPerRow = 8;
    /// <summary>
    /// Clearance kept above the vitals box and the native bars in Lift, twice the Gap.
    /// </summary>
    private const float BarsGap = 32f;

    /// <summary>
    /// An 8x5 mark is close to the 40x24 aspect of the triangle texture, so it is not visibly
    /// stretched.
    /// </summary>
    private const float MarkW = 8f;
    private const float MarkH = 5f;
    private const float FrameLine = 2f;

    /// <summary>
    /// Written by Tick before layout and Look. Height does not read them and checks Floating and
    /// OneRow live.
    /// </summary>
    private static bool oneRowNow;
    private static bool floatNow;

    /// <summary>
    /// Compares the config string exactly; any value other than "Slim" gives the default style.
    /// </summary>
    public static bool Floating => Plugin.BuffStyle.Value == "Slim";
    private static bool OneRow => UnderBars && Plugin.PresetActionRpg;
    private static float Side => floatNow ? FloatSide : BoxSide;
    private static float Pitch => floatNow ? FloatPitch : BoxPitch;
    private static float Art => floatNow ? FloatArt : BoxArt;
    /// <summary>
    /// 1000 per row puts every entry in one row, since no real list gets that long.
    /// </summary>
    private static int PerRow => oneRowNow ? 1000 : BoxPerRow;

    // The whole column moves as one piece when activity hides.
    private static GameObject root;

    /// <summary>
    /// Both are filled by Build and read by MakeCell, so cells made before a Build would get stale
    /// art.
    /// </summary>
    private static Sprite bgSprite;
    private static TMP_Text timeLike;

    // True while the native list is alpha-0. HudBehind reads it and leaves that list alone.
    public static bool Hiding => hiding;

    // Frame colours for helpful and neutral effects.
    private static readonly Color Green = new Color(0.45f, 0.85f, 0.35f, 1f);
    private static readonly Color Grey  = new Color(0.72f, 0.72f, 0.72f, 1f);

    // Our own slot in the HUD, or null when the panel is off.
    public static RectTransform Box { get {
        // Null both when root does not exist and when Tick has deactivated it (no active entries,
        // HUD hidden by the user, bag covering, or the big map open).
        return root != null && root.activeSelf ? root.transform as RectTransform : null;
    } }

    /// <summary>
    /// When any of these fails, Tick calls Off, which also gives the native list its alpha back.
    /// </summary>
    private static bool On => Plugin.LayoutOn && Plugin.SlimBuffs
        && Hud.instance != null && Player.m_localPlayer != null;

    // Our box sits in the resource bars group, not beside the minimap.
    public static bool UnderBars => On
        && Plugin.BuffPos.Value == "TopLeft" && Plugin.VitalsGrouped;

    // Matched against the lowercased effect name; the first list that hits wins.
    private static readonly string[] neutral = { "resting", "shelter", "fire" };
    /// <summary>
    /// Kind checks helpful before harmful, so a name holding both "resist" and "frost" counts as
    /// helpful.
    /// </summary>
    private static readonly string[] harmful = { "wet", "cold", "freezing", "frost",
        "burning", "poison", "lightning", "smoke", "tared", "encumbered", "slimed" };
    private static readonly string[] helpful = { "resist", "res_", "mead", "potion",
        "tonic", "barleywine" };

    /// <summary>
    /// Reflection handles, looked up on first use; if a lookup fails it is retried on the next
    /// call.
    /// </summary>
    private static FieldInfo listField;
    private static FieldInfo effectsField;

    // The native list's entries, in the same order as its children.
    private static List<RectTransform> GameEntries(Hud h)
    {
        // The private field is fetched through HarmonyLib's AccessTools rather than a direct
        // member access.
        if (listField == null)
            listField = AccessTools.Field(typeof(Hud), "m_statusEffects");
        // Null when the field is missing or does not hold a List<RectTransform>; callers treat
        // null as no entries.
        return listField != null
            ? listField.GetValue(h) as List<RectTransform> : null;
    }

    /// <summary>
    /// Counts only active entries, the same rule Tick uses to size its grid, so it predicts how
    /// many cells show.
    /// </summary>
    public static int Count()
    {
        var h = Hud.instance;
        var list = h != null ? GameEntries(h) : null;
        var n = 0;

        if (list != null) {
            foreach (var e in list)
                if (e != null && e.gameObject.activeSelf) ++n;
        }

        return n;
    }

    /// <summary>
    /// Example: 10 entries in the default style, not one row: per 8, rows 2, so 2 * 39 - 5 = 73.
    /// </summary>
    public static float Height(int n)
    {
        if (n <= 0) return 0f;

        var per = OneRow ? 1000 : BoxPerRow;
        // Ceiling division: 9 entries at 8 per row give 2 rows.
        var rows = (n + per - 1) / per;
        var p = Floating ? FloatPitch : BoxPitch;
        var s = Floating ? FloatSide : BoxSide;
        // The last row has no trailing gap, so one pitch-minus-side is taken off.
        return rows * p - (p - s);
    }

    /// <summary>
    /// Turning the panel off hands the native list back at full alpha as well.
    /// </summary>
    public static void Off()
    {
        if (root != null && root.activeSelf) root.SetActive(false);
        Release();
    }

    private static bool hiding;

    /// <summary>
    /// The hiding flag makes repeated Off calls cheap: alpha is written only once after each
    /// HideGame.
    /// </summary>
    private static void Release()
    {
        if (!hiding) return;
        hiding = false;

        var h = Hud.instance;
        var cg = h != null && h.m_statusEffectListRoot != null
            ? h.m_statusEffectListRoot.GetComponent<CanvasGroup>() : null;
        // The CanvasGroup added by HideGame stays on the list; only its alpha changes back.
        if (cg != null) cg.alpha = 1f;
    }

    // The game still owns the list, so it keeps adding and removing entries.
    // CanvasGroup.alpha multiplies into every descendant, so this is one
    // write and it stays at 0.
    private static void HideGame(Hud h)
    {
        var listRoot = h.m_statusEffectListRoot;
        if (listRoot == null) return;

        var cg = listRoot.GetComponent<CanvasGroup>();
        if (cg == null) {
            cg = listRoot.gameObject.AddComponent<CanvasGroup>();
            // The invisible list should not catch pointer input, so a group created here stops
            // raycasts.
            cg.blocksRaycasts = false;
        }
        // Written only when it differs, so the steady state costs one compare.
        if (cg.alpha != 0f) cg.alpha = 0f;

        hiding = true;
    }

    public static void Tick()
    {
        // Off returns before any Hud access, since On is also false when there is no Hud or local
        // player.
        if (!On) { Off(); return; }
        var h = Hud.instance;

        // Runs before the visibility checks, so the native list stays hidden even while our box is
        // not shown.
        HideGame(h);

        var show = !Hud.IsUserHidden()
            && !Plugin.BagCovers && !Minimap.IsOpen();

        // A missing or detached root means Build must start over; it also destroys every old cell.
        if (root == null || root.transform.parent == null) Build(h);
        // Build leaves root unset when the HUD has no root object.
        if (root == null) return;

        var list = GameEntries(h);
        var n = 0;
        if (list != null)
            foreach (var e in list) if (e != null && e.gameObject.activeSelf) ++n;
        // With no active entries there is nothing to lay out, so the box hides.
        show &= n > 0;

        if (root.activeSelf != show) root.SetActive(show);
        if (!show) return;

        // Our box lives on the native HUD root; match the scale of the
        // game's own bars.
        var hudRoot = root.transform.parent;
        // Example: a health panel at world scale 1.5 under a root at 1 gives local scale 1.5.
        // Ratios outside 0.2 to 5 are ignored, and changes under 0.001 are not written.
        if (h.m_healthPanel != null && hudRoot != null) {
            var correction = h.m_healthPanel.lossyScale.x
                / Mathf.Max(0.0001f, hudRoot.lossyScale.x);
            if (correction > 0.2f && correction < 5f
                && Mathf.Abs(root.transform.localScale.x - correction) > 0.001f)
                root.transform.localScale = new Vector3(correction, correction, 1f);
        }

        while (cells.Count < n) cells.Add(MakeCell());

        // Maps config values to layout names. Any value starting with "TopRight" becomes Default,
        // and others, such as BottomLeft or BottomCenter, pass through as they are.
        var loc = Plugin.BuffPos.Value == "TopLeft" ? "UnderResourceBars"
            : Plugin.BuffPos.Value == "BottomRight" ? "BesideMinimap"
            : Plugin.BuffPos.Value.StartsWith("TopRight") ? "Default"
            : Plugin.BuffPos.Value;
        var slot = Vitals.BuffSlot;

        var map = Minimap.instance;
        var small = map != null && map.m_mapImageSmall != null
            ? map.m_mapImageSmall.rectTransform : null;

        // Under the bars needs the vitals slot and the grouped bars, or the top-left corner is used
        // instead. Beside the minimap needs a visible small map, or the default spot is used.
        if (loc == "UnderResourceBars" && (slot == null || !Plugin.VitalsGrouped))
            loc = "TopLeftCorner";
        if (loc == "BesideMinimap"
            && (small == null || !small.gameObject.activeInHierarchy || MapPlace.Hidden))
            loc = "Default";

        // World scale after the correction above; local sizes are multiplied by it to get screen
        // units.
        var s = root.transform.lossyScale.x;
        floatNow = Floating;
        // The single row is used only under the bars with the preset; other spots wrap at 8.
        oneRowNow = loc == "UnderResourceBars" && Plugin.PresetActionRpg;
        // per is the length of the first row, capped by n, and rows uses ceiling division.
        var per = Mathf.Min(n, PerRow);
        var rows = (n + PerRow - 1) / PerRow;
        // BottomLeft stacks rows as columns, so width and height swap. Example: 10 box cells give
        // 2 columns, 2 * 39 - 5 = 73 wide, and 8 * 39 - 5 = 307 tall.
        var bottom = loc == "BottomLeft";
        var cross = (bottom ? rows : per) * Pitch - (Pitch - Side);
        var along = (bottom ? per : rows) * Pitch - (Pitch - Side);
        var w = cross * s;
        var hh = along * s;
        Vector2 pivot;
        Vector3 origin;
        float g, edge;

        // World corners run bottom-left, top-left, top-right, bottom-right, so c[1] is the slot's
        // top-left and the box hangs below it.
        if (loc == "UnderResourceBars") {
            slot.GetWorldCorners(c);
            pivot = new Vector2(0f, 1f);
            origin = c[1];
        } else if (loc == "BesideMinimap") {
            // The box's bottom-right corner sits Gap to the left of the map's bottom-left, then
            // Lift raises it clear of anything it overlaps.
            small.GetWorldCorners(c);
            pivot = new Vector2(1f, 0f);
            origin = new Vector3(c[0].x - Gap * s, c[0].y, 0f);
            origin.y = Lift(Rect.MinMaxRect(origin.x - w, origin.y, origin.x, origin.y + hh), h, s);
        } else if (loc == "TopLeftCorner") {
            // Same inset from the left and the top as the minimap keeps from the right edge.
            g = Edge(small, s);
            pivot = new Vector2(0f, 1f);
            origin = new Vector3(g, Screen.height - g, 0f);
        } else if (loc == "BottomLeft" || loc == "BottomCenter") {
            edge = Edge(small, s);
            pivot = bottom ? new Vector2(0f, 0f) : new Vector2(0.5f, 0f);
            origin = bottom ? new Vector3(edge, edge, 0f) : new Vector3(Screen.width * 0.5f, edge, 0f);
            // g is the box's left edge in world units: the corner itself, or the screen centre
            // minus half the width.
            g = bottom ? origin.x : origin.x - w * 0.5f;
            origin.y = Lift(Rect.MinMaxRect(g, origin.y, g + w, origin.y + hh), h, s);
        } else {
            // Default: the box's top-right corner goes to the top-right of the first active native
            // icon, or of the entry when it has no Icon child. The list is non-empty here, since n
            // > 0.
            Transform entry = null;
            foreach (var e in list) if (e != null && e.gameObject.activeSelf) { entry = e; break; }
            var artTr = entry != null ? entry.Find("Icon") : null;
            ((RectTransform)(artTr != null ? artTr : entry)).GetWorldCorners(c);
            pivot = new Vector2(1f, 1f);
            origin = c[2];
        }

        var r = (RectTransform)root.transform;
        // Written only on change so the layout is not dirtied every frame.
        if (r.pivot != pivot) r.pivot = pivot;
        root.transform.position = new Vector3(origin.x, origin.y, root.transform.position.z);
        if (effectsField == null)
            effectsField = AccessTools.Field(typeof(Hud), "m_tempStatusEffects");
        // The effects list is read by the same index as the native entries, which is why
        // sourceIndex counts inactive entries too. When the list is shorter, se is null.
        var effects = effectsField != null
            ? effectsField.GetValue(h) as List<StatusEffect> : null;

        var shown = 0;
        var sourceIndex = -1;
        foreach (var e in list) {
            sourceIndex++;
            if (e == null || !e.gameObject.activeSelf) continue;
            // The pool was grown to n and shown stays below n, so the index is in range.
            var cell = cells[shown];

            StatusEffect se = effects != null && sourceIndex < effects.Count
                ? effects[sourceIndex] : null;

            // Example: PerRow 8 and shown 10 give col 2 and rowIndex 1.
            var col = shown % PerRow;
            var rowIndex = shown / PerRow;
            Vector2 originPivot, cellPos;
            // x takes the row and y the column, so columns rise from the corner and further
            // columns go right.
            if (bottom) {
                originPivot = Vector2.zero;
                cellPos = new Vector2(rowIndex * Pitch, col * Pitch);
            } else if (loc == "BottomCenter") {
                // Each row is laid out about its own centre.
                var cellN = Mathf.Min(PerRow, n - rowIndex * PerRow);
                originPivot = new Vector2(0.5f, 0f);
                cellPos = new Vector2((col - (cellN - 1) * 0.5f) * Pitch,
                    rowIndex * Pitch);
            } else {
                // Beside the minimap and at the default spot the cells run right to left. Only
                // beside the minimap do rows stack upward; elsewhere they stack down.
                var rtl = loc != "UnderResourceBars" && loc != "TopLeftCorner";
                var upward = loc == "BesideMinimap";
                originPivot = new Vector2(rtl ? 1f : 0f, upward ? 0f : 1f);
                cellPos = new Vector2(rtl ? -col * Pitch : col * Pitch,
                    upward ? rowIndex * Pitch : -rowIndex * Pitch);
            }

            // Only touch the fields that actually move between frames.
            var cr = (RectTransform)cell.go.transform;
            // Anchors and pivot share one point, so the anchored position is measured from that
            // corner or edge.
            if (cr.anchorMin != originPivot || cr.pivot != originPivot) {
                cr.anchorMin = cr.anchorMax = cr.pivot = originPivot;
            }
            cr.anchoredPosition = cellPos;

            // Look sets sizes and style before Copy writes content.
            Look(cell, Kind(se));
            if (!cell.go.activeSelf) cell.go.SetActive(true);
            Copy(e, cell, se);
            ++shown;
        }

        // Cells beyond the current count stay in the pool, only deactivated.
        for (var i = shown; i < cells.Count; ++i)
            if (cells[i].go.activeSelf) cells[i].go.SetActive(false);

        // Dividing by the scale undoes the multiply above, so sizeDelta holds cross by along in
        // local units.
        r.sizeDelta = new Vector2(w, hh) / Mathf.Max(0.0001f, s);
    }

    // Margin from the screen edge: the minimap's right inset, or 30 scaled.
    private static float Edge(RectTransform pic, float scale)
    {
        // Uses the minimap's inset only while the map is actually shown.
        if (pic != null && pic.gameObject.activeInHierarchy && !MapPlace.Hidden) {
            pic.GetWorldCorners(d);
            // Distance from the map's right edge to the right side of the screen.
            var right = Screen.width - d[2].x;
            // A corner far inside the screen is not a real inset; ignore it.
            if (right >= 0f && right < Screen.width * 0.2f) return right;
        }

        // Fallback margin: 30 local units at the current scale.
        return 30f * scale;
    }

    /// <summary>
    /// Scratch corner array shared by Edge and Drawn, so they must not run nested; Tick uses c
    /// instead.
    /// </summary>
    private static readonly Vector3[] d = new Vector3[4];

    // Push the rect up above the favourites box, the game's hotbar moved to the centre, the vitals
    // and the native bars it overlaps, a few passes so one lift cannot land on another.
    private static float Lift(Rect r, Hud h, float scale)
    {
        // Obstacles and their clearances, kept in matching order.
        var rs = new List<Rect>();
        var gs = new List<float>();
        Rect rr;
        if (Drawn(Favorites.HudBox, out rr)) { rs.Add(rr); gs.Add(Gap); }
        float x0, x1, top;
        // The hotbar counts as a block from the bottom of the screen up to its top.
        if (GameHotbar.CentredRect(out x0, out x1, out top)) { rs.Add(Rect.MinMaxRect(x0, 0f, x1, top)); gs.Add(Gap); }
        if (Drawn(Vitals.Box, out rr)) { rs.Add(rr); gs.Add(BarsGap); }
        foreach (var b in new[] { h.m_healthPanel, h.m_foodBarRoot, h.m_staminaBar2Root, h.m_eitrBarRoot }) {
            // Bars that Vitals hides right now are left out, so the box may sit where they would
            // be.
            if (b != null && !Vitals.HidesNow(b.gameObject) && Drawn(b, out rr)) { rs.Add(rr); gs.Add(BarsGap); }
        }

        // Up to six passes: any obstacle that overlaps horizontally and reaches within its gap of
        // the rect moves the rect to sit that gap above it. Example: rect at y 30 and favourites
        // top at 100 with gap 16 move it to 116; the next pass checks again, and the loop stops
        // once nothing moves.
        for (int i = 0; i < 6; ++i) {
            var moved = false;
            for (var j = 0; j < rs.Count; ++j) {
                var hit = rs[j];
                var gap = gs[j] * scale;
                if (hit.xMax > r.xMin && hit.xMin < r.xMax
                    && hit.yMax + gap > r.yMin && hit.yMin < r.yMax) {
                    r.y = hit.yMax + gap;
                    moved = true;
                }
            }
            if (!moved) break;
        }

        // The caller uses the lifted bottom edge as the box's y, with a bottom pivot.
        return r.yMin;
    }

    // True bounds all the way down, not the RectTransform. The art can be
    // smaller than its rect, so the rect alone makes the box too tall.
    private static readonly Vector3[] c = new Vector3[4];

    /// <summary>
    /// Unions the world corners of every enabled Graphic in active children, including t itself; it
    /// returns false when none draw.
    /// </summary>
    private static bool Drawn(Transform t, out Rect r)
    {
        r = default;
        if (t == null || !t.gameObject.activeInHierarchy) return false;

        var minX = float.MaxValue; var minY = float.MaxValue;
        var maxX = float.MinValue; var maxY = float.MinValue;
        foreach (var g in t.GetComponentsInChildren<Graphic>(false)) {
            if (!g.enabled) continue;
            g.rectTransform.GetWorldCorners(d);
            minX = Mathf.Min(minX, d[0].x);
            minY = Mathf.Min(minY, d[0].y);
            maxX = Mathf.Max(maxX, d[2].x);
            maxY = Mathf.Max(maxY, d[2].y);
        }
        // min still at MaxValue means no Graphic added any corner.
        if (minX == float.MaxValue) return false;

        r = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return true;
    }

    // Last input and its result, so a repeated text costs nothing.
    private static string lastIn = "";
    private static string lastOut = "";

    /// <summary>
    /// Examples: "Rested:12" becomes "12"; "12:30" stays as is, since the left part has no letters;
    /// "x:" stays too, because the colon is last.
    /// </summary>
    private static string Short(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s == lastIn) return lastOut;

        // "Name:123": when the part before the last colon has letters and the
        // part after is all digits, keep only the digits. Otherwise keep it all.
        var o = s;
        var i = s.LastIndexOf(':');
        // A colon at either end leaves nothing on one side, so the text is kept as it is.
        if (i > 0 && i < s.Length - 1) {
            var left = s.Substring(0, i);
            var right = s.Substring(i + 1).Trim();
            var hasLetters = false;
            foreach (var ch in left)
                if (char.IsLetter(ch)) { hasLetters = true; break; }
            var allDigits = right.Length > 0;
            foreach (var ch in right) if (!char.IsDigit(ch)) { allDigits = false; break; }
            if (hasLetters && allDigits) o = right;
        }

        lastIn = s;
        lastOut = o;
        return o;
    }

    /// <summary>
    /// Copies the native entry into the cell each Tick, writing a property mostly only when it
    /// differs.
    /// </summary>
    private static void Copy(RectTransform e, Cell cell, StatusEffect se)
    {
        // Icon: the native element's own image, own colour and tint.
        var t = e.Find("Icon");
        var src = t != null ? t.GetComponent<Image>() : null;
        if (src != null) {
            if (cell.icon.sprite != src.sprite) cell.icon.sprite = src.sprite;
            if (cell.icon.color != src.color) cell.icon.color = src.color;
        }
        // The icon is shown only when the native image exists and has a sprite.
        cell.icon.enabled = src != null && src.sprite != null;

        // Time: the native field; with a known duration, minutes or seconds left.
        t = e.Find("TimeText");
        var text = t != null ? t.GetComponent<TMP_Text>() : null;
        // An inactive native time text counts as empty.
        var timeSrc = Short(text != null && text.gameObject.activeSelf ? text.text : "");

        var timeCol = Color.white;
        // Only when the native text shows something and the effect has a lifetime is it replaced
        // by our own countdown. Example: ttl 600 with 450 elapsed leaves 150, ceil(2.5) gives
        // "3m"; 45.7 left gives "45s".
        if (se != null && se.m_ttl > 0f && timeSrc != "") {
            var left = se.m_ttl - se.GetDuration();
            if (left >= 60f) {
                timeSrc = Mathf.CeilToInt(left / 60f) + "m";
            } else {
                timeSrc = Mathf.Max(0, Mathf.FloorToInt(left)) + "s";
                // Under a minute the text pulses: alpha swings from -0.2 to 1.0 at about 1.6
                // cycles a second.
                timeCol = new Color(1f, 1f, 1f, 0.4f + Mathf.Sin(Time.time * 10f) * 0.6f);
            }
        }
        if (cell.time.text != timeSrc) cell.time.text = timeSrc;
        if (cell.time.color != timeCol) cell.time.color = timeCol;

        // Radial fill, native colour and fill so equipment ticks over too.
        t = e.Find("Cooldown");
        var cool = t != null ? t.GetComponent<Image>() : null;
        // The native image must exist, be active and be enabled; cool being null stops the check
        // before t is dereferenced.
        var show = cool != null && t.gameObject.activeSelf && cool.enabled;
        if (cell.cool.enabled != show) cell.cool.enabled = show;
        if (show) {
            // Copied in full each Tick while shown, so the fill follows the native one frame by
            // frame.
            cell.cool.sprite = cool.sprite;
            cell.cool.color = cool.color;
            cell.cool.type = cool.type;
            cell.cool.fillMethod = cool.fillMethod;
            cell.cool.fillAmount = cool.fillAmount;
            cell.cool.fillOrigin = cool.fillOrigin;
        }
    }

    /// <summary>
    /// One pooled slot: go holds the plate image and parents the other parts.
    /// </summary>
    private class Cell
    {
        public GameObject go;
        public Image bg, icon, cool, arrow;
        public Image frame, mark;
        public TMP_Text time;
    }

    /// <summary>
    /// Index order matches the display order set in Tick.
    /// </summary>
    private static readonly List<Cell> cells = new List<Cell>();
    private static Sprite frameSprite, triUp, triDown, arrowSprite;

    /// <summary>
    /// Plate look used when the HUD has no native plate; a later Build without a plate keeps the
    /// last colour and type it read.
    /// </summary>
    private static Color bgColor = new Color(0f, 0f, 0f, 0.6f);
    private static Image.Type bgType = Image.Type.Simple;

    /// <summary>
    /// -1 means not yet read; the first cell Look sees supplies the base size for both styles.
    /// </summary>
    private static float timeSize = -1f;

    /// <summary>
    /// Every Build drops all cells, so MakeCell will remake them from the fresh plate and time
    /// style.
    /// </summary>
    private static void Build(Hud h)
    {
        if (h.m_rootObject == null) return;

        foreach (var c in cells)
            if (c.go != null) Object.Destroy(c.go);
        cells.Clear();

        var pos = new Vector2(1f, 1f);
        root = Hints.New("ControllerPro_Buffs", h.m_rootObject.transform);
        Hints.Place(root, Vector2.zero, Vector2.zero, pos, Vector2.zero,
            new Vector2(Side, Side));

        // Native plate, read not copied, so another mod's round art stays round.
        var plate = h.m_foodIcons != null && h.m_foodIcons.Length > 0
            && h.m_foodIcons[0] != null
            && h.m_foodIcons[0].transform.parent != null
            ? h.m_foodIcons[0].transform.parent.GetComponent<Image>() : null;

        if (plate != null) {
            bgSprite = plate.sprite;
            bgColor = plate.color;
            bgType = plate.type;
        } else {
            bgSprite = Hints.Plate();
        }

        // Time styling comes from the native field, not a fixed size.
        timeLike = h.m_foodTime != null && h.m_foodTime.Length > 0
            && h.m_foodTime[0] != null ? h.m_foodTime[0]
            : h.m_healthText;
    }

    /// <summary>
    /// Needs Build to have run, as it reads root, bgSprite and timeLike. Children draw in creation
    /// order, so the frame and mark end on top of the icon and text.
    /// </summary>
    private static Cell MakeCell()
    {
        var pos = new Vector2(0.5f, 0.5f);
        var pivot = new Vector2(1f, 0f);

        var c = new Cell();

        c.go = Hints.New("buff", root.transform);
        Hints.Place(c.go, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
            new Vector2(Side, Side));

        var bg = Hints.Img(c.go, bgSprite, bgColor);
        c.bg = bg;
        bg.type = bgType;

        c.icon = Hints.Img(Hints.New("icon", c.go.transform), null, Color.white);
        c.icon.preserveAspect = true;
        Hints.Place(c.icon.gameObject, pos, pos, pos, Vector2.zero,
            new Vector2(Art, Art));

        c.cool = Hints.Img(Hints.New("cooldown", c.go.transform), null, Color.white);
        // Stays off until Copy sees an active native cooldown.
        c.cool.enabled = false;
        Hints.Place(c.cool.gameObject, pos, pos, pos, Vector2.zero,
            new Vector2(Art, Art));

        // Takes font size, material and style from the native text; without one a 14-point text is
        // used.
        if (timeLike != null) {
            c.time = Hints.Text(Hints.New("time", c.go.transform), timeLike,
                timeLike.fontSize, Color.white,
                TextAlignmentOptions.Bottom | TextAlignmentOptions.Right);
            c.time.fontSharedMaterial = timeLike.fontSharedMaterial;
            c.time.fontStyle = timeLike.fontStyle;
        } else {
            c.time = Hints.Text(Hints.New("time", c.go.transform), null, 14f,
                Color.white, TextAlignmentOptions.Bottom | TextAlignmentOptions.Right);
        }
        // Sits in the cell's bottom-right corner, inset by 2.
        Hints.Place(c.time.gameObject, pivot, pivot, pivot,
            new Vector2(-2f, 2f), new Vector2(30f, 25f));
        // Debuffs only, in slim style: a red arrow in the top right corner.
        var topRight = new Vector2(1f, 1f);
        c.arrow = Hints.Img(Hints.New("debuff", c.go.transform), Arrow(), Red());
        c.arrow.preserveAspect = true;
        Hints.Place(c.arrow.gameObject, topRight, topRight, topRight, Vector2.zero,
            new Vector2(11f, 11f));
        // Dark shadow under the arrow, one pixel down, so it reads on any icon.
        var shadow = c.arrow.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
        shadow.effectDistance = new Vector2(0f, -1f);
        // Look turns the arrow on only for harmful effects in slim style.
        c.arrow.enabled = false;

        c.frame = Hints.Img(Hints.New("frame", c.go.transform), Frame(), Color.white);
        // Sliced, so the 2 px border keeps its width at any cell size.
        c.frame.type = Image.Type.Sliced;
        c.frame.raycastTarget = false;
        Hints.Place(c.frame.gameObject, Vector2.zero, Vector2.one, pos, Vector2.zero,
            Vector2.zero);

        c.mark = Hints.Img(Hints.New("mark", c.go.transform), Triangle(false), Color.white);
        c.mark.raycastTarget = false;

        // Look decides both; a new cell starts with neither.
        c.frame.enabled = c.mark.enabled = false;

        return c;
    }

    /// <summary>
    /// Expose the generated sprites, colours and default-style sizes to other code without making
    /// the builders public.
    /// </summary>
    public static Sprite DemoFrame() => Frame();
    public static Sprite DemoTriangle(bool down) => Triangle(down);
    public static Color DemoColor(int kind) => Colour(kind);

    public static Vector4 DemoSizes() =>
        new Vector4(BoxSide, BoxArt, MarkW, MarkH);

    /// <summary>
    /// Kind 0 is green, 1 red and 2 grey; any other value gets green.
    /// </summary>
    private static Color Colour(int kind)
    {
        return kind == 2 ? Grey : kind == 1 ? Red() : Green;
    }

    /// <summary>
    /// Sizes are written only when the style changes them, so steady frames do only compares.
    /// </summary>
    private static void Look(Cell cell, int kind)
    {
        var slim = floatNow;
        var down = kind == 1;
        var rt = (RectTransform)cell.go.transform;
        var sz = new Vector2(Side, Side);
        var artSz = new Vector2(Art, Art);
        if (rt.sizeDelta != sz) rt.sizeDelta = sz;
        var ar = cell.icon.rectTransform;
        if (ar.sizeDelta != artSz) {
            ar.sizeDelta = artSz; cell.cool.rectTransform.sizeDelta = artSz;
        }

        // Text size only changes when the style does.
        if (timeSize < 0f) timeSize = cell.time.fontSize;
        var wantText = floatNow ? timeSize : timeSize * BoxText;
        if (cell.time.fontSize != wantText) {
            cell.time.fontSize = wantText;
            // The text box narrows with the cell, 4 units less than the side.
            cell.time.rectTransform.sizeDelta = new Vector2(Side - 4f, 25f);
        }

        // The plate shows only in the default style; the arrow shows only in slim style for
        // harmful effects.
        if (cell.bg.enabled == slim) cell.bg.enabled = !slim;
        if (cell.arrow.enabled != (slim && down)) cell.arrow.enabled = slim && down;

        // Default style: coloured frame, and a mark unless neutral.
        var edged = !slim;
        if (cell.frame.enabled != edged) cell.frame.enabled = edged;
        var showMark = edged && kind != 2;
        if (cell.mark.enabled != showMark) cell.mark.enabled = showMark;
        if (!edged) return;

        var col = Colour(kind);
        // The mark's colour is set only together with the frame's, when the frame colour changes.
        if (cell.frame.color != col) { cell.frame.color = col; cell.mark.color = col; }

        // Harmful effects put the mark at the top centre, pointing down; others at the bottom
        // centre, pointing up.
        var anchor = new Vector2(0.5f, down ? 1f : 0f);
        var mr = cell.mark.rectTransform;
        if (mr.anchorMin != anchor) {
            mr.anchorMin = mr.anchorMax = mr.pivot = anchor;
            mr.sizeDelta = new Vector2(MarkW, MarkH);
            mr.anchoredPosition = Vector2.zero;
            mr.localEulerAngles = Vector3.zero;
        }
        var tri = Triangle(down);
        if (cell.mark.sprite != tri) cell.mark.sprite = tri;
    }

    /// <summary>
    /// Example: "Frost resistance" lowercases to text holding "resist", so it is helpful even
    /// though it also holds "frost". A null effect or a name matching no list gets 0.
    /// </summary>
    private static int Kind(StatusEffect se)
    {
        if (se == null) return 0;

        var hay = (se.m_name ?? "").ToLowerInvariant();

        foreach (var w in helpful) if (hay.Contains(w)) return 0;
        foreach (var w in harmful) if (hay.Contains(w)) return 1;
        foreach (var w in neutral) if (hay.Contains(w)) return 2;

        return 0;
    }

    private static Color Red()
    {
        // Reads the game's static colour by reflection on each call, falling back to a fixed red
        // when the field is missing or is not a Color.
        var f = AccessTools.Field(typeof(Hud), "s_colorRedish");
        var c = f != null ? f.GetValue(null) : null;
        return c is Color col ? col : new Color(1f, 0.25f, 0.2f);
    }

    // A 16px white square border, two pixels wide, for sliced drawing.
    private static Sprite Frame()
    {
        // Point filtering keeps the border hard at any size.
        if (frameSprite != null) return frameSprite;

        var cut = 2;
        var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;

        for (var y = 0; y < 16; ++y)
            for (var x = 0; x < 16; ++x)
                t.SetPixel(x, y,
                    x < cut || y < cut || x >= 16 - cut || y >= 16 - cut
                        ? Color.white : new Color(1, 1, 1, 0));

        t.Apply();

        frameSprite = Sprite.Create(t, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f),
            100f, 0, SpriteMeshType.FullRect,
            new Vector4(cut + 1, cut + 1, cut + 1, cut + 1));
        return frameSprite;
    }

    // 40x24 anti-aliased white triangle, apex centred, pointing up or down.
    private static Sprite Triangle(bool down)
    {
        // Up and down versions are cached separately.
        if (!down && triUp != null) return triUp;
        if (down && triDown != null) return triDown;

        // Mipmaps with trilinear filtering keep the small triangle smooth when scaled down.
        var t = new Texture2D(40, 24, TextureFormat.RGBA32, true);
        t.filterMode = FilterMode.Trilinear;
        t.wrapMode = TextureWrapMode.Clamp;

        for (var y = 0; y < 24; ++y)
            for (var x = 0; x < 40; ++x)
            {
                // Half-width shrinks from about 19.6 at the base row to 0.4 at the apex; down
                // flips the row order. Alpha ramps over one pixel at the edge, so x 0 in the base
                // row gets alpha 0.58.
                float row = down ? 23 - y : y,
                      width = 20f * (1f - (row + 0.5f) / 24f),
                      dist = width - Mathf.Abs(x + 0.5f - 20f);
                t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(dist + 0.5f)));
            }

        t.Apply();

        var sp = Sprite.Create(t, new Rect(0, 0, 40, 24), new Vector2(0.5f, 0.5f), 100f);
        if (down) triDown = sp; else triUp = sp;
        return sp;
    }

    // A white down arrow: tip at the bottom, a shaft 6px wide above it.
    private static Sprite Arrow()
    {
        if (arrowSprite != null) return arrowSprite;
        var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        var white = Color.white;
        var clear = new Color(1, 1, 1, 0);
        for (var y = 0; y < 32; ++y)
            for (var x = 0; x < 32; ++x) {
                // The shaft covers loop x 14 to 29 and 6 values of y around 15.5; the head widens
                // from 2 px at x 2.
                var body = x >= 14 && x < 30 && Mathf.Abs(y - 15.5f) <= 3f;
                var head = x >= 2 && x < 16 && Mathf.Abs(y - 15.5f) <= (x - 2) + 0.5f;
                // x and y are swapped when writing, so loop x becomes the texture row: the tip
                // lands at row 2 near the bottom with the shaft above it.
                t.SetPixel(y, x, body || head ? white : clear);
            }
        t.Apply();
        arrowSprite = Sprite.Create(t, new Rect(0, 0, 32, 32),
            new Vector2(0.5f, 0.5f), 100f);
        return arrowSprite;
    }
}
