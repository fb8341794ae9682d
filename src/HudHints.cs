using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Valheim.UI;

namespace ControllerPro {
  internal static class HudHints {
    // A hint line's least height; taller lines keep their own.
    public const float StackRow = 26f;

    // The wheel's middle and its scale, remembered while it's up so the hints
    // stay beside it.
    private static float wheelMid;      // the height of the wheel's centre
    private static float wheelK;        // the wheel's world scale
    private static Transform wheelCentre;

    // The gap between the wheel's right edge and the hints, in the box's local pixels.
    private const float WheelGap = 28f;

    // Per hint root: its box and what was changed on it.
    static readonly Dictionary<GameObject, Block> blocks
      = new Dictionary<GameObject, Block>();

    /// <summary>
    /// Scratch buffer for GetWorldCorners, shared by the wheel measurement and the map placement.
    /// It holds only the last call's corners.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];

    /// <summary>
    /// One RectTransform's layout, plus its text's wrapping and alignment, as they were before
    /// stacking.
    /// </summary>
    private class Saved {
      public RectTransform rt;
      public Vector2 aMin, aMax, pivot, pos, size;
      public TMP_Text text;
      public bool wrap;
      public TextAlignmentOptions align;
    }

    /// <summary>
    /// Per hint root. 'applied' tells whether 'saved' holds a layout that must be put back.
    /// </summary>
    private class Block {
      public RectTransform box;
      public HorizontalLayoutGroup row;
      public ContentSizeFitter fitter;
      public bool applied;
      public List<Saved> saved = new List<Saved>();
      public bool rowWasOn, fitterWasOn;
      public TMP_Text dodge, sneak;
      public string dodgeGame, dodgeOurs;   // what it reads, and what we left it reading
      public bool logged;
    }

    static TMP_Text Copy(TMP_Text like, string name, int index) {
      GameObject go = Object.Instantiate(like.gameObject, like.transform.parent);
      go.name = name;
      go.transform.SetSiblingIndex(index);
      // The localization component copied along with the text would put the game's
      // line back on its next refresh.
      foreach (MonoBehaviour m in go.GetComponents<MonoBehaviour>()) {
        // The text component itself is kept.
        if (m == null || m is TMP_Text) continue;
        if (m.GetType().Name.IndexOf("Locali", System.StringComparison.OrdinalIgnoreCase) >= 0)
          Object.Destroy(m);
      }
      return go.GetComponent<TMP_Text>();
    }

    static void Set(TMP_Text t, bool on, string text) {
      if (t == null) return;
      if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
      // The text is written only when the row is shown and the text differs.
      if (on && t.text != text) t.text = text;
    }

    // The dodge row rewritten for the remapped bind, and the sneak row beside it.
    //
    // The game keeps writing the row, so it's restated every pass: whatever the
    // game puts there keeps its label and gets the remapped glyph.
    static void Remapped(Block b) {
      if (b.dodge == null) return;
      bool combat = Plugin.Enabled.Value && ZInput.IsGamepadActive();
      bool remap = combat && Remap.DodgeLayout();

      string now = b.dodge.text;
      // Anything other than what was last written here came from the game, so it becomes the label
      // source. Our own text is never taken for the game's.
      if (now != b.dodgeOurs) b.dodgeGame = now;   // the game writing something new

      if (remap && !string.IsNullOrEmpty(b.dodgeGame)) {
        // Cut at the first mspace or sprite; the label before it is text.
        int i = b.dodgeGame.IndexOf("<mspace", System.StringComparison.Ordinal);
        int j = b.dodgeGame.IndexOf("<sprite", System.StringComparison.Ordinal);
        // The cut goes at whichever tag comes first. With no mspace the sprite index is used,
        // which is -1 when neither tag is present.
        if (i < 0 || (j >= 0 && j < i)) i = j;
        // A tag at the very start, or no tag at all, gives no label, so "Dodge" is used. For
        // "Dodge <sprite=3>" the cut is at 6 and the label is "Dodge".
        string name = (i > 0 ? b.dodgeGame.Substring(0, i) : "Dodge").Trim();
        b.dodgeOurs = name + "  " + Hints.Glyph("JoyDodge");
        if (b.dodge.text != b.dodgeOurs) b.dodge.text = b.dodgeOurs;
        if (!b.logged) {
          b.logged = true;
          Plugin.Log.LogInfo("Dodge hint: the game's text is '" + b.dodgeGame
                             + "', the PRO text is '" + b.dodgeOurs + "'");
        }
      } else if (b.dodgeOurs != null) {
        // Put the game's back, and only if it hasn't written its own
        if (b.dodge.text == b.dodgeOurs && b.dodgeGame != null) b.dodge.text = b.dodgeGame;
        b.dodgeOurs = null;
      }

      // The sneak row only shows with the remapped dodge row
      bool showRemap = remap && b.dodge.gameObject.activeSelf;
      Set(b.sneak, showRemap, "Hold · Sneak  " + Hints.Glyph("JoyDodge"));
    }

    // How far right the text's drawn glyphs run, in its local units.
    public static bool InkRight(TMP_Text t, out float right) {
      right = float.MinValue;
      TMP_TextInfo info = t.textInfo;
      // 'characterInfo' can be longer than the characters in use, so it's clamped.
      if (info == null || info.characterInfo == null) return false;
      int n = Mathf.Min(info.characterCount, info.characterInfo.Length);
      for (int i = 0; i < n; i++) {
        TMP_CharacterInfo c = info.characterInfo[i];
        if (!c.isVisible) continue;
        if (c.topRight.x > right) right = c.topRight.x;
      }
      // False when no character is visible, such as empty or whitespace-only text.
      return right > float.MinValue;
    }

    static Saved Keep(RectTransform rt) {
      Saved s = new Saved();
      s.rt = rt;
      s.aMin = rt.anchorMin; s.aMax = rt.anchorMax;
      s.pivot = rt.pivot; s.pos = rt.anchoredPosition; s.size = rt.sizeDelta;
      s.text = rt.GetComponent<TMP_Text>();
      if (s.text != null) {
        s.wrap = s.text.enableWordWrapping;
        s.align = s.text.alignment;
      }
      return s;
    }

    // What each text was last rewritten to, so it's only redone when the game changes it.
    static readonly Dictionary<TMP_Text, string> rewritten = new Dictionary<TMP_Text, string>();

    // The wheel's right edge; -inf until it's measured.
    static float wheelRight = float.MinValue;

    // Likewise for the texts whose icons were moved to the front.
    private static readonly Dictionary<TMP_Text, string> firsted = new Dictionary<TMP_Text, string>();
    private static bool wheelLogged;

    // Label first, then the icons: the words after the last sprite are moved ahead
    // of the first icon, and any tags that followed them are kept at the end.
    static void ButtonsLast(TMP_Text t) {
      string text = t.text;
      if (string.IsNullOrEmpty(text)) return;
      string done;
      if (rewritten.TryGetValue(t, out done) && done == text) return;

      int lastSprite = text.LastIndexOf("<sprite", System.StringComparison.Ordinal);
      int close = lastSprite >= 0 ? text.IndexOf('>', lastSprite) : -1;
      // No sprite, or an unclosed one: remembered as done so it isn't searched again until the
      // text changes.
      if (close < 0) { rewritten[t] = text; return; }

      string tail = text.Substring(close + 1);
      string label = Regex.Replace(tail, "<[^>]*>", "").Trim();
      // Nothing after the last icon means the label already comes first.
      if (label.Length == 0) { rewritten[t] = text; return; }

      // A sprite exists here, so start is never -1.
      int start = text.IndexOf("<mspace", System.StringComparison.Ordinal);
      if (start < 0) start = text.IndexOf("<sprite", System.StringComparison.Ordinal);
      // Keeps only the tail's tags and drops its words. For "Use <sprite=1> Jump</color>" the
      // label is "Jump", the tags are "</color>", and the result is "Use Jump
      // <sprite=1></color>".
      string tags = Regex.Replace(tail, "[^<]*(<[^>]*>)?", "$1");
      string swapped = text.Substring(0, start).TrimEnd() + " " + label + "  "
                     + text.Substring(start, close + 1 - start) + tags;
      t.text = swapped;
      // The swapped text is remembered, so the next pass recognises its own output and stops. A
      // different text from the game is swapped again.
      rewritten[t] = swapped;
    }

    // The wheel's right edge and middle, in world units. False when the wheel isn't up.
    //
    // The reach is first estimated from the wheel's data and then widened by the
    // items actually shown, and the widest ever seen is kept.
    static bool WheelEdge(out float right, out float midY) {
      right = 0f; midY = 0f;
      Valheim.UI.RadialBase radial = Hud.instance != null
          ? Hud.instance.m_radialMenu : null;
      // Forgetting the edge makes the next opening measure it again.
      if (radial == null || !radial.Active) {
        wheelRight = float.MinValue;   // hints go back to the map's corner
        return false;
      }

      if (wheelRight == float.MinValue) {
        RadialMenuElement pick = null;
        RadialMenuElement[] all = radial.GetComponentsInChildren<RadialMenuElement>(false);
        // Only the first active element is needed; its parent stands for the wheel's centre.
        for (int i = 0; i < all.Length; i++) { pick = all[i]; break; }
        if (pick == null) return false;
        Transform elems = pick.transform.parent != null ? pick.transform.parent : radial.transform;
        RadialDataSO so = RadialData.SO;
        float s = ((RectTransform)pick.transform).rect.width;
        // The centre distance, plus half an item grown by its scale, plus the nudge when the
        // selected item is pushed out. Distance 200, item 80 and scale 1.2 give 200 + 48 = 248.
        // Without data, twice the item width.
        float reach = so != null
            ? so.ElementsDistance + s * 0.5f * Mathf.Max(1f, so.ElementScaleFactor) + (so.NudgeSelectedElement ? so.NudgeDistance : 0f)
            : s * 2f;
        // The wheel's reference width, when set and not far beyond the geometry above.
        if (so != null && so.RadialReferenceWidth > 0f && so.RadialReferenceWidth * 0.5f <= reach * 3f)
          reach = Mathf.Max(reach, so.RadialReferenceWidth * 0.5f);
        // Never less than the widest reach observed so far.
        reach = Mathf.Max(reach, Plugin.WheelReachSeen.Value);
        wheelCentre = elems;
        wheelK = elems.lossyScale.x;
        // The cushion is added after the record is applied, so it never goes into the stored
        // widest reach.
        reach += Mathf.Max(0f, Plugin.WheelHintsExtra.Value);   // a cushion, in reference pixels
        float k = elems.lossyScale.x;
        wheelRight = elems.position.x + reach * k;
        wheelMid = elems.position.y;
        Plugin.Log.LogInfo("Wheel hints: reference width " + (so != null ? so.RadialReferenceWidth : 0f)
          + ", element distance " + (so != null ? so.ElementsDistance : 0f)
          + "; wheel centre " + elems.position + " (" + elems.name + "), reach " + reach + " x " + k
          + ", item size " + s);
      }

      // The furthest right any shown item reaches from the wheel's centre, remembered
      // when it's wider than what was seen before. Faded-out items are skipped.
      if (wheelCentre != null && wheelK > 0f) {
        // The greatest offset to the right of the centre. It starts at zero, so items left of the
        // centre add nothing.
        float farRight = 0f;
        foreach (RadialMenuElement e in radial.GetComponentsInChildren<RadialMenuElement>(false)) {
          CanvasGroup cg = e.GetComponent<CanvasGroup>();
          if (cg != null && cg.alpha < 0.05f) continue;   // faded out - its rect is stale; skip
          ((RectTransform)e.transform).GetWorldCorners(corners);
          for (int i = 0; i < 4; i++)
            farRight = Mathf.Max(farRight, corners[i].x - wheelCentre.position.x);
        }
        // Divided by the scale so it's in the same units as the reach and the stored record.
        float newReach = farRight / wheelK;
        // Widths within 4 units of the record count as jitter and aren't stored. A new record only
        // moves the hints at the next measurement, since wheelRight is kept until the wheel
        // closes.
        if (newReach > Plugin.WheelReachSeen.Value + 4f) {   // larger by a few units: real extent
          Plugin.WheelReachSeen.Value = Mathf.Ceil(newReach);
          Plugin.Log.LogInfo("Wheel hints: widest wheel now " + Plugin.WheelReachSeen.Value);
        }
      }

      right = wheelRight; midY = wheelMid; return true;
    }

    // Icons first, then the label: the icon run from the first mspace or sprite to the
    // last one is moved to the front. A text that already starts with it is left alone.
    static void ButtonsFirst(TMP_Text t) {
      string text = t.text;
      if (string.IsNullOrEmpty(text)) return;
      string done;
      if (firsted.TryGetValue(t, out done) && done == text) return;

      int start = text.IndexOf("<mspace", System.StringComparison.Ordinal);
      if (start < 0) start = text.IndexOf("<sprite", System.StringComparison.Ordinal);
      int endTag = text.LastIndexOf("</mspace>", System.StringComparison.Ordinal);
      int end = endTag >= 0 ? endTag + "</mspace>".Length : -1;
      if (end < 0) {
        int lastSprite = text.LastIndexOf("<sprite", System.StringComparison.Ordinal);
        end = lastSprite >= 0 ? text.IndexOf('>', lastSprite) + 1 : -1;
      }
      // A start of 0 means the icons already lead, and -1 means there are none. An unclosed last
      // sprite leaves end at 0, which is refused too. For "Jump <sprite=2>" the result is
      // "<sprite=2>  Jump".
      if (start <= 0 || end <= start) { firsted[t] = text; return; }

      string label = (text.Substring(0, start).Trim() + " " + text.Substring(end).Trim()).Trim();
      string swapped = text.Substring(start, end - start) + "  " + label;
      t.text = swapped;
      firsted[t] = swapped;
    }

    // Beside the wheel instead of beside the map, when the wheel is up.
    static void BesideWheel(Block b) {
      float right, mid;
      if (!WheelEdge(out right, out mid)) return;

      // The box's world scale turns its local pixels into world units for the position.
      float scale = b.box.lossyScale.y;
      float row = StackRow;
      float space = Mathf.Max(0f, Plugin.HudHintsSpacing.Value);
      float total = 0f;
      float width = 0f;
      int n = 0;

      // The icons are moved before anything is measured or placed.
      foreach (Transform child in b.box) {
        if (!child.gameObject.activeSelf) continue;
        TMP_Text t = child.GetComponent<TMP_Text>();
        if (t == null) continue;
        ButtonsFirst(t);
        t.enableWordWrapping = false;
        t.alignment = TextAlignmentOptions.Left;
        // A single line sets the row height; taller texts keep their own.
        float need = Mathf.Max(t.GetPreferredValues().y, t.textBounds.size.y);
        // Only lines up to 1.6 rows (41.6) can raise the shared row height; taller ones are sized
        // on their own below.
        if (need <= StackRow * 1.6f) row = Mathf.Max(row, need);
      }
      // The box's size, from the lines' preferred sizes.
      foreach (Transform child in b.box) {
        if (!child.gameObject.activeSelf) continue;
        RectTransform rt = (RectTransform)child;
        TMP_Text t = rt.GetComponent<TMP_Text>();
        float h = t != null ? Mathf.Max(row, Mathf.Max(t.GetPreferredValues().y, t.textBounds.size.y)) : Mathf.Max(row, rt.rect.height);
        // Spacing goes between lines only, not before the first.
        total += h + (n > 0 ? space : 0f);
        n++;
        if (t != null) width = Mathf.Max(width, t.GetPreferredValues().x);
      }
      Vector2 cell = new Vector2(0f, 1f);   // left, top
      b.box.anchorMin = b.box.anchorMax = new Vector2(0.5f, 0.5f);
      b.box.pivot = new Vector2(0f, 1f);
      b.box.sizeDelta = new Vector2(width, total);
      // The box's top-left corner sits WheelGap right of the wheel's edge, and two rows plus
      // spacing above its centre. With spacing 4 that's 2 * (26 + 4) = 60 local pixels, times the
      // box's world scale.
      b.box.position = new Vector3(right + WheelGap * scale, mid + 2f * (StackRow + space) * scale, b.box.position.z);

      float y = 0f;
      foreach (Transform child in b.box) {
        if (!child.gameObject.activeSelf) continue;
        RectTransform rt = (RectTransform)child;
        TMP_Text t = rt.GetComponent<TMP_Text>();
        rt.anchorMin = rt.anchorMax = rt.pivot = cell;
        float h = t != null ? Mathf.Max(row, Mathf.Max(t.GetPreferredValues().y, t.textBounds.size.y)) : Mathf.Max(row, rt.rect.height);
        if (t != null) rt.sizeDelta = new Vector2(t.GetPreferredValues().x, h);
        rt.anchoredPosition = new Vector2(0f, -y);
        y += h + space;
      }
      if (!wheelLogged) {
        wheelLogged = true;
        Plugin.Log.LogInfo("Wheel hints: " + n + " beside the wheel, its right edge at " + right
          + ", middle at " + mid);
      }
    }

    // The rows of each hint root, found once and placed one by one.
    static readonly Dictionary<GameObject, List<GameObject>> rowsOf
      = new Dictionary<GameObject, List<GameObject>>();

    public static void ApplyAll(GameObject root, bool combat) {
      ApplyAll(root, combat, false);
    }
    public static void ApplyAll(GameObject root, bool combat, bool wheel) {
      if (root == null) return;
      List<GameObject> rows;
      if (!rowsOf.TryGetValue(root, out rows)) {
        rows = new List<GameObject>();
        foreach (HorizontalLayoutGroup h in root.GetComponentsInChildren<HorizontalLayoutGroup>(true)) {
          if (h.transform.childCount < 2) continue;   // a single-text panel's group stands in
          // A group nested inside one already found is the same block again.
          bool inside = false;
          // Each group is checked only against the groups already kept.
          foreach (GameObject outer in rows)
            if (h.transform.IsChildOf(outer.transform)) inside = true;
          if (!inside) rows.Add(h.gameObject);
        }
        if (rows.Count == 0) rows.Add(root);      // the text sits at the root
        rowsOf[root] = rows;
      }
      foreach (GameObject row in rows) {
        if (row == null) { rowsOf.Remove(root); return; }   // destroyed with the menu: re-walk
        Apply(row, combat, wheel);
      }
    }

    public static void Apply(GameObject root) {
      // Roots whose names contain "Combat" get the dodge and sneak handling.
      Apply(root, root != null && root.name.IndexOf("Combat", System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static void Apply(GameObject root, bool combat) {
      Apply(root, combat, false);
    }

    public static void Apply(GameObject root, bool combat, bool wheel) {
      if (root == null) return;

      Block b;
      if (!blocks.TryGetValue(root, out b)) {
        b = new Block();
        foreach (HorizontalLayoutGroup h in root.GetComponentsInChildren<HorizontalLayoutGroup>(true)) {
          // The first group with two or more children is the hint box. Without one, the root is.
          if (h.transform.childCount >= 2) { b.row = h; break; }
        }
        b.box = (RectTransform)(b.row != null ? b.row.transform : root.transform);
        b.fitter = b.box.GetComponent<ContentSizeFitter>();
        // Registered before the Sneak copy is made, so each root gets only one copy.
        blocks[root] = b;

        // The dodge row, found by name, and a Sneak row copied from it right after it,
        // so both are placed and unwound with the rest of the group.
        if (combat) {
          foreach (Transform c in b.box)
            if (c.name.IndexOf("Dodge", System.StringComparison.OrdinalIgnoreCase) >= 0)
              { b.dodge = c.GetComponent<TMP_Text>(); break; }
          if (b.dodge != null) {
            int at = b.dodge.transform.GetSiblingIndex();
            b.sneak = Copy(b.dodge, "Text - ControllerPro Sneak", at + 1);
          }
        }
        var log = new System.Text.StringBuilder("HUD hints '" + root.name + "': row "
          + (b.row != null ? b.row.name : "none, using the root") + ", entries:");
        foreach (Transform child in b.box)
          log.Append(" [" + child.name + (child.gameObject.activeSelf ? "" : " off") + "]");
        Plugin.Log.LogInfo(log.ToString());
      }
      // Destroyed with the menu and rebuilt on the next open
      if (b.box == null) { blocks.Remove(root); return; }

      // Runs before the stacking checks, so the dodge text follows the remap even with stacking
      // off.
      Remapped(b);

      Minimap mm = Minimap.instance;
      RectTransform map = mm != null && mm.m_mapImageSmall != null ? mm.m_mapImageSmall.rectTransform
                        : mm != null && mm.m_smallRoot != null ? mm.m_smallRoot.transform as RectTransform
                        : null;
      bool on = Plugin.Enabled.Value && Plugin.StackHudHints.Value
             && (ZInput.IsGamepadActive() || Plugin.KbmPreset)
             && map != null && map.gameObject.activeInHierarchy;
      if (wheel) {
        // Beside the wheel, and only while it's up.
        on = Plugin.Enabled.Value && Plugin.StackHudHints.Value
             && ZInput.IsGamepadActive() && Hud.InRadial();
        if (!Hud.InRadial()) wheelRight = float.MinValue;   // the next time it's up may be another wheel
      }

      if (!on) {
        // Put back what was saved, if anything was changed.
        if (!b.applied) return;
        foreach (Saved s in b.saved) {
          if (s.rt == null) continue;
          s.rt.anchorMin = s.aMin; s.rt.anchorMax = s.aMax;
          s.rt.pivot = s.pivot; s.rt.anchoredPosition = s.pos; s.rt.sizeDelta = s.size;
          if (s.text != null) { s.text.enableWordWrapping = s.wrap; s.text.alignment = s.align; }
        }
        if (b.row != null) b.row.enabled = b.rowWasOn;
        if (b.fitter != null) b.fitter.enabled = b.fitterWasOn;
        // Marked for rebuild so a re-enabled group lays its children out again.
        LayoutRebuilder.MarkLayoutForRebuild(b.box);
        b.applied = false;
        return;
      }

      // An inactive root is left as it is, and what was saved stays for a later restore.
      if (!root.activeInHierarchy) return;

      if (!b.applied) {
        // Saved only when nothing is applied and before anything changes, so a restore always
        // returns the game's layout.
        b.saved.Clear();
        b.saved.Add(Keep(b.box));
        foreach (Transform child in b.box) b.saved.Add(Keep((RectTransform)child));
        // The group and fitter are turned off so they don't overwrite the positions set here.
        // Their earlier states are put back on restore.
        if (b.row != null) { b.rowWasOn = b.row.enabled; b.row.enabled = false; }
        if (b.fitter != null) { b.fitterWasOn = b.fitter.enabled; b.fitter.enabled = false; }
        b.applied = true;
      }

      if (wheel) { BesideWheel(b); return; }

      map.GetWorldCorners(corners);   // 0 = BL, 1 = TL, 2 = TR, 3 = BR
      // A map moved to the lower half gets the hints above it rather than below.
      bool mapLow = Plugin.MinimapBottom && MapPlace.Moved && corners[0].y < Screen.height * 0.5f;
      // Anchors and pivots go to the right edge: bottom when rows grow upward, top when they grow
      // down.
      Vector2 cell = mapLow ? new Vector2(1f, 0f) : new Vector2(1f, 1f);

      float scale = b.box.lossyScale.y;
      b.box.pivot = cell;
      // Just outside the map's corner, with a gap; while the map is hidden the gap is dropped.
      float gap = Plugin.HudHintsGap.Value * scale;
      // With the map hidden, the hints start on the map's far edge instead: bottom-right when
      // they'd sit above it, top-right when below. They take its place and grow across it.
      if (MapPlace.Hidden) {
        b.box.position = mapLow
          ? new Vector3(corners[3].x, corners[3].y, b.box.position.z)
          : new Vector3(corners[2].x, corners[2].y, b.box.position.z);
      } else {
        b.box.position = mapLow
          ? new Vector3(corners[2].x, corners[2].y + gap, b.box.position.z)
          : new Vector3(corners[3].x, corners[3].y - gap, b.box.position.z);
      }

      // The icons are moved before anything is measured or placed.
      float row = StackRow;
      foreach (Transform child in b.box) {
        if (!child.gameObject.activeSelf) continue;
        TMP_Text t = child.GetComponent<TMP_Text>();
        if (t == null) continue;
        ButtonsLast(t);
        t.enableWordWrapping = false;
        t.alignment = TextAlignmentOptions.Right;
        // A single line sets the row height; taller texts keep their own.
        float need = Mathf.Max(t.GetPreferredValues().y, t.textBounds.size.y);
        if (need <= StackRow * 1.6f) row = Mathf.Max(row, need);
      }
      float space = Mathf.Max(0f, Plugin.HudHintsSpacing.Value);

      float y = 0f;
      foreach (Transform child in b.box) {
        if (!child.gameObject.activeSelf) continue;
        RectTransform rt = (RectTransform)child;
        rt.anchorMin = cell; rt.anchorMax = cell; rt.pivot = cell;

        TMP_Text t = rt.GetComponent<TMP_Text>();
        float h = t != null ? Mathf.Max(row, Mathf.Max(t.GetPreferredValues().y, t.textBounds.size.y)) : Mathf.Max(row, rt.rect.height);

        // Right-aligned text: shifted so its drawn glyphs, not its box, end at the edge.
        float offset = 0f;
        if (t != null) {
          rt.sizeDelta = new Vector2(t.GetPreferredValues().x, h);

          float r;
          if (InkRight(t, out r))
            offset = Mathf.Clamp(rt.rect.xMax - r, -80f, 80f);
        }

        // Rows grow upward when the hints sit above the map, and downward otherwise.
        rt.anchoredPosition = new Vector2(offset, mapLow ? y : -y);
        y += h + space;
      }
    }
  }
}
