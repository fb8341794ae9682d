/*
 * Keeps a custom vitals panel in step with the game's HUD every frame. Tick first checks Wanted,
 * builds the panel under the HUD root once through Build and MakeBar, and hides the game's health
 * panel (and, unless mixed, its stamina and eitr bars) by zeroing their CanvasGroup alpha. It then
 * stacks the rows by adding up a running y offset. Each bar row sizes its fill and trail from two
 * Ease instances that copy the donor GuiBar's smoothing settings. The power box reuses the game's
 * own power row, which PlacePower moves onto the panel's slot and GiveBackPower puts back; Off and
 * Release undo all hiding.
 */
using BepInEx;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro {
  // The vitals group: health/stamina/eitr bars, the food slots and the power
  // box gather into one panel at the top-left (or at the bottom-left).
  // The game's own bars are hidden while the panel shows; they only donate
  // their look (colour, art, per-bar smoothing and change delay).
  internal static class Vitals {
    /// <summary>
    /// Sizes in the panel's local units; Tick scales the whole root to match the game's health
    /// panel, so these stay in proportion to the game's HUD.
    /// </summary>
    const float Icon = 32f;
    const float IconGap = 10f;
    const float Inset = 4f;
    const float HealthThick = 29f;
    const float BarThick = 16f;
    const float RowGap = 3f;
    const float PowerGap = 32f;
    const float PowerName = 12f;
    const float PowerTime = 16f;
    const float FoodBox = 45f;
    const float FoodPitch = 46f;
    const float FoodIcon = 43f;
    const float GpBox = 64f;
    const float GpArt = 50f;
    const float TopLeftInset = 1f;
    const float BuffBesideFood = 16f;
    const float BuffGap = 8f;
    const float BuffTopGap = 3f;

    /// <summary>
    /// Null until Build succeeds; Tick rebuilds when this object is gone or has lost its parent.
    /// </summary>
    static GameObject root;
    static Bar health, stamina, eitr;
    static RectTransform foodRow, gpRow;
    static Image gpIcon;
    static TMP_Text gpName, gpStatus;
    /// <summary>
    /// Panel offsets from the screen corner; they keep the default or last value whenever Edges
    /// cannot measure a new one.
    /// </summary>
    static float edgeX = 30f, edgeY = 30f;
    static readonly Image[] foodIcons = new Image[3];
    static readonly TMP_Text[] foodTimes = new TMP_Text[3];
    static readonly GameObject[] foodBoxes = new GameObject[3];
    /// <summary>
    /// Four-corner buffers for GetWorldCorners, reused on every call: bc and pc by PlacePower, q by
    /// Px, mc by Edges.
    /// </summary>
    static readonly Vector3[] pc = new Vector3[4];
    static readonly Vector3[] bc = new Vector3[4];
    static readonly Vector3[] q = new Vector3[4];
    static readonly Vector3[] mc = new Vector3[4];
    /// <summary>
    /// measured and shownAt drive Measure's single delayed report.
    /// </summary>
    static bool measured;
    static float shownAt = -1f;

    // One row: icon, framed bar pair (back trail + front fill) and the value
    // floating inside the bar.
    class Bar {
      public RectTransform root, fill, trail;
      public TMP_Text value;
      public Image icon, flash;
      public Image fillImg, trailImg;
      public Image fastArt, slowArt;   // game art, matched only on change
      /// <summary>
      /// Bar height; the row and frame are thick + 8 tall, leaving a 4-unit inset above and below.
      /// </summary>
      public float thick;
      /// <summary>
      /// Trail fraction from the last Row call.
      /// </summary>
      public float shown = -1f;
      public float flashAt = -10f;     // a pulse on a blocked press
      public Ease front = new Ease(), back = new Ease();
    }
    // Fixed-speed ease that follows the donor bar's smoothing and change delay.
    public class Ease {
      /// <summary>
      /// Seconds left before the shown value may move again; it keeps counting below zero, so it
      /// needs no reset.
      /// </summary>
      public float delay;
      /// <summary>
      /// -1 marks "never stepped", so the first Step snaps to the current value instead of easing
      /// from empty.
      /// </summary>
      public float shown = -1f;
      public float target = -1f;
      /// <summary>
      /// Moves shown toward k at speed per second after the donor's change delay. Example: shown 1,
      /// k drops to 0.5, smoothDrain on, delay 0.3, speed 0.6: for 0.3 s it returns 1, then about
      /// 0.83 s later it reaches 0.5. With no donor, both directions are smoothed at 0.6 per second
      /// with no delay.
      /// </summary>
      public float Step(float k, GuiBar like) {
        bool smoothFill = like == null || like.m_smoothFill;
        bool smoothDrain = like == null || like.m_smoothDrain;
        float speed = like != null && like.m_smoothSpeed > 0f ? like.m_smoothSpeed : 0.6f;
        if (shown < 0f) { shown = target = k; return shown; }
        // The delay restarts only when the target changes in a smoothed direction; an unsmoothed
        // change keeps whatever delay is still running.
        if (k != target) {
          if ((k < target && smoothDrain) || (k > target && smoothFill))
            delay = like != null ? like.m_changeDelay : 0f;
          target = k;
        }
        delay -= Time.deltaTime;
        if (delay > 0f) return shown;
        // A change in an unsmoothed direction, or no change, sets shown straight to k.
        if ((k > shown && smoothFill) || (k < shown && smoothDrain))
          shown = Mathf.Clamp01(Mathf.MoveTowards(shown, k, speed * Time.deltaTime));
        else
          shown = k;
        return shown;
      }
    }
    /// <summary>
    /// 0 flashes stamina and any other value flashes eitr; Row turns the stored unscaled time into
    /// a 0.8 s pulse. Before Build, the bar is null and nothing happens.
    /// </summary>
    public static void Flash(int which) {
      var b = which == 0 ? stamina : eitr;
      if (b != null) b.flashAt = Time.unscaledTime;
    }
    // Copy the donor text's material and style; size and colour stay ours.
    static void Styled(TMP_Text t, TMP_Text like) {
      if (t == null || like == null) return;
      t.fontSharedMaterial = like.fontSharedMaterial;
      t.fontStyle = like.fontStyle;
    }
    /// <summary>
    /// Copies the image type and pixels-per-unit multiplier so sliced or tiled donor art draws as
    /// it does on the game's bars.
    /// </summary>
    static void Tiled(Image to, Image from) {
      if (to != null && from != null) {
        to.type = from.type;
        to.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
      }
    }
    /// <summary>
    /// Null whenever the panel isn't built or isn't active.
    /// </summary>
    public static RectTransform Box => root != null && root.activeSelf ? root.transform as RectTransform : null;
    /// <summary>
    /// Every condition must hold; Tick calls Off in any frame where one fails.
    /// </summary>
    static bool Wanted() {
      return Plugin.FavEnabled.Value && Plugin.VitalsGrouped && Plugin.LayoutOn &&
        Hud.instance != null && Player.m_localPlayer != null &&
        !Hud.IsUserHidden() && !Plugin.BagCovers && !Minimap.IsOpen();
    }
    /// <summary>
    /// Can run every frame: Release returns at once when nothing is hidden.
    /// </summary>
    public static void Off() {
      if (root != null && root.activeSelf) root.SetActive(false);
      Release();
    }
    /// <summary>
    /// hiding covers the health panel; barsHidden tracks stamina and eitr separately, because mixed
    /// mode leaves those two visible.
    /// </summary>
    static bool hiding = false;
    static bool barsHidden = false;
    // The buff row's slot: an empty layout rect in the panel; Buffs puts the
    // strip on it.
    static RectTransform buffSlot;
    static bool buffsHere;
    /// <summary>
    /// Non-null only while the panel is active and the last Tick found buffs to place under the
    /// bars.
    /// </summary>
    public static RectTransform BuffSlot => buffsHere && root != null && root.activeSelf && buffSlot != null ? buffSlot : null;
    public static bool Hiding => hiding;
    // Whether the given object is one of the game's bars we currently hide.
    public static bool HidesNow(GameObject go) {
      var h = Hud.instance;
      if (!hiding || h == null || go == null) return false;
      if (h.m_healthPanel != null ? go == h.m_healthPanel.gameObject :
          h.m_healthBarRoot != null && go == h.m_healthBarRoot.gameObject)
        return true;
      if (h.m_foodBarRoot != null && go == h.m_foodBarRoot.gameObject) return true;
      return barsHidden && ((h.m_staminaBar2Root != null && go == h.m_staminaBar2Root.gameObject) ||
                            (h.m_eitrBarRoot != null && go == h.m_eitrBarRoot.gameObject));
    }
    /// <summary>
    /// Runs every Tick; when bars is false, it restores stamina and eitr once if an earlier frame
    /// had hidden them.
    /// </summary>
    static void Hide(Hud h, bool bars) {
      hiding = true;
      SetAlpha(h.m_healthPanel, 0f);
      if (bars) { SetAlpha(h.m_staminaBar2Root, 0f); SetAlpha(h.m_eitrBarRoot, 0f); barsHidden = true; }
      else if (barsHidden) { barsHidden = false; Restart(h.m_staminaBar2Root); Restart(h.m_eitrBarRoot); }
    }
    static bool powerMoved = false;
    static Vector2 powerWasAt;
    static Transform powerName, powerTime;

    /// <summary>
    /// The first call records the game row's anchored position and its Name and TimeText children,
    /// so GiveBackPower can undo the move.
    /// </summary>
    static void PlacePower(Hud h, RectTransform slot) {
      var row = h.m_gpRoot;
      if (row == null || slot == null) return;
      if (!powerMoved) {
        powerMoved = true;
        powerWasAt = row.anchoredPosition;
        powerName = row.Find("Name");
        powerTime = row.Find("TimeText");
      }
      // Align the box mid-lines in world space.
      slot.GetWorldCorners(bc);
      row.GetWorldCorners(pc);
      var me = (bc[0] + bc[2]) * 0.5f;
      var there = (pc[0] + pc[2]) * 0.5f;
      // Only x and y move, and only when the centres are more than 0.1 world units apart, so a row
      // already in place isn't touched each frame.
      if ((me - there).sqrMagnitude > 0.01f) row.position += new Vector3(me.x - there.x, me.y - there.y, 0);
    }
    /// <summary>
    /// Puts the power row back at its recorded anchored position and sets the two recorded children
    /// active.
    /// </summary>
    static void GiveBackPower(Hud h) {
      if (!powerMoved) return;
      powerMoved = false;
      if (h.m_gpRoot != null) h.m_gpRoot.anchoredPosition = powerWasAt;
      if (powerName != null) powerName.gameObject.SetActive(true);
      if (powerTime != null) powerTime.gameObject.SetActive(true);
    }

    /// <summary>
    /// Clears hiding before the Hud check, so a later call never repeats the restore.
    /// </summary>
    static void Release() {
      if (!hiding) return;
      hiding = false;
      var h = Hud.instance;
      if (h == null) return;
      Restart(h.m_healthPanel);
      if (barsHidden) { barsHidden = false; Restart(h.m_staminaBar2Root); Restart(h.m_eitrBarRoot); }
      GiveBackPower(h);
    }
    /// <summary>
    /// Rebind then Update(0f) reset an active Animator and apply its pose at once along with full
    /// alpha.
    /// </summary>
    static void Restart(RectTransform rt) {
      if (rt == null) return;
      SetAlpha(rt, 1f);
      var an = rt.GetComponent<Animator>();
      if (an != null && an.isActiveAndEnabled) { an.Rebind(); an.Update(0f); }
    }
    /// <summary>
    /// Does nothing without a CanvasGroup; the hidden objects stay active, which is why HidesNow
    /// exists for other code.
    /// </summary>
    static void SetAlpha(RectTransform rt, float a) {
      var g = rt != null ? rt.GetComponent<CanvasGroup>() : null; if (g != null) g.alpha = a;
    }
    /// <summary>
    /// Order matters: Build, Hide and Edges come before layout, and y then grows downward row by
    /// row, returning each next offset.
    /// </summary>
    public static void Tick() {
      if (!Wanted()) { Off(); return; }
      var h = Hud.instance;
      var player = Player.m_localPlayer;
      // Unity's null check is also true for a destroyed panel, so that case rebuilds too.
      if (root == null || root.transform.parent == null) Build(h);
      if (root == null) return;
      if (!root.activeSelf) root.SetActive(true);
      bool mixed = Plugin.VitalsMixed;
      Hide(h, !mixed);
      Edges(root.transform.parent);
      // Match the game's screen size: its health panel's total scale over ours.
      if (h.m_healthPanel != null && root.transform.parent != null) {
        // Example: the game panel's lossy scale is 1.2 and the canvas is 1.0, so the root is
        // scaled to 1.2. Ratios outside 0.2–5 are ignored, and changes under 0.001 are skipped.
        float want = h.m_healthPanel.lossyScale.x / Mathf.Max(0.0001f, root.transform.parent.lossyScale.x);
        if (want > 0.2f && want < 5f && Mathf.Abs(root.transform.localScale.x - want) > 0.001f)
          root.transform.localScale = new Vector3(want, want, 1f);
      }
      Measure(h);
      var lb = Plugin.VitalsBottomLeft;
      bool gpShow = h.m_gpRoot != null && h.m_gpRoot.gameObject.activeSelf && h.m_gpIcon != null && h.m_gpIcon.sprite != null;
      UpdateFood(h);
      float y = 0f;
      // At the bottom-left, the power row sits at the top of the panel and the rows below start
      // 124 units down.
      if (lb && gpShow) { gpRow.anchoredPosition = new Vector2(0f, -PowerName); y = 124f; }
      int buffCount = Buffs.UnderBars ? Buffs.Count() : 0;
      buffsHere = buffCount > 0;
      if (buffsHere && lb) {
        buffSlot.anchoredPosition = new Vector2(42f, -y);
        y += Buffs.Height(buffCount) + BuffGap;
      }
      // At the top-left, the food row comes first at y 0, buffs sit beside it at x 195, and the
      // bars start 48 units lower.
      if (!lb) {
        foodRow.anchoredPosition = Vector2.zero;
        if (buffsHere) buffSlot.anchoredPosition = new Vector2(195f, 0f);
        y += 48f;
      }
      // Each visible row adds thick + 8 + RowGap: health 29 + 8 + 3 = 40, stamina and eitr 16 + 8
      // + 3 = 27.
      y = Row(health, player.GetHealth(), player.GetMaxHealth(), y, true, Len(h.m_healthBarFast), h.m_healthBarFast, h.m_healthBarSlow);
      y = Row(stamina, player.GetStamina(), player.GetMaxStamina(), y, !mixed, Len(h.m_staminaBar2Fast), h.m_staminaBar2Fast, h.m_staminaBar2Slow);
      float maxEitr = player.GetMaxEitr();
      // Eitr shows only when the player has more than 0.5 maximum eitr and the view isn't mixed.
      y = Row(eitr, player.GetEitr(), maxEitr, y, !mixed && maxEitr > 0.5f, Len(h.m_eitrBarFast), h.m_eitrBarFast, h.m_eitrBarSlow);
      if (lb) { foodRow.anchoredPosition = new Vector2(0f, -y); y += 48f; }
      if (gpRow.gameObject.activeSelf != gpShow) gpRow.gameObject.SetActive(gpShow);
      if (!gpShow) GiveBackPower(h);
      // Drops the trailing gap. Example, top-left, no buffs, no eitr: 48 + 40 + 27 = 115, so the
      // panel is 112 tall. With power, the row goes to y −156, and the panel grows by 32 + 12 + 64
      // + 16 to 236.
      float panelH = y - RowGap;
      if (gpShow && !lb) {
        gpRow.anchoredPosition = new Vector2(35f, -(y - RowGap + PowerGap + PowerName));
        panelH = y - RowGap + PowerGap + PowerName + GpBox + PowerTime;
      }
      var box = (RectTransform)root.transform;
      // Bottom-left anchors and pivots at (0,0) with positive offsets; top-left at (0,1) with a
      // negative y.
      var anchor = lb ? Vector2.zero : new Vector2(0f, 1f);
      if (box.anchorMin != anchor) box.anchorMin = box.anchorMax = box.pivot = anchor;
      box.sizeDelta = new Vector2(480f, panelH);
      box.anchoredPosition = lb ? new Vector2(edgeX, edgeY) : new Vector2(edgeX * TopLeftInset, -edgeY * TopLeftInset);
      if (gpShow) {
        // The panel's box is only a target: the game's own power row is moved over it, and the
        // panel's name and status texts are switched off.
        PlacePower(h, (RectTransform)gpIcon.transform.parent);
        if (gpName.gameObject.activeSelf) { gpName.gameObject.SetActive(false); gpStatus.gameObject.SetActive(false); }
      }
    }
    /// <summary>
    /// Mirrors the game's three food slots: a slot is off when its game icon is inactive or has no
    /// sprite, and its time label is then empty.
    /// </summary>
    static void UpdateFood(Hud h) {
      for (int i = 0; i < 3; i++) {
        var pic = h.m_foodIcons != null && i < h.m_foodIcons.Length ? h.m_foodIcons[i] : null;
        bool on = pic != null && pic.gameObject.activeInHierarchy && pic.sprite != null;
        if (foodIcons[i].enabled != on) foodIcons[i].enabled = on;
        var pt = h.m_foodTime != null && i < h.m_foodTime.Length ? h.m_foodTime[i] : null;
        // SetText on change only.
        var lbl = on && pt != null && pt.gameObject.activeInHierarchy ? pt.text : "";
        if (foodTimes[i].text != lbl) foodTimes[i].text = lbl;
        if (on) {
          foodIcons[i].sprite = pic.sprite;
          foodIcons[i].color = pic.color;
          if (pt != null) foodTimes[i].color = pt.color;
        }
      }
    }
    /// <summary>
    /// Width of the donor bar's rect, or -1 for a missing bar, NaN or a width under 4, which makes
    /// Row fall back to the maximum value.
    /// </summary>
    static float Len(GuiBar g) {
      var rt = g != null ? g.transform as RectTransform : null;
      float w = rt != null ? rt.rect.width : -1f;
      return !float.IsNaN(w) && !(w < 4f) ? w : -1f;
    }
    /// <summary>
    /// Example without a donor width: max health 25 gives a frame 40 wide with 32 inner; at 10
    /// health, k is 0.4 and the fill ends up 12.8 wide once eased. The fill follows the fast donor
    /// and the trail the slow one.
    /// </summary>
    static float Row(Bar b, float v, float max, float y, bool show, float len, GuiBar fast, GuiBar slow) {
      if (b.root.gameObject.activeSelf != show) b.root.gameObject.SetActive(show);
      if (!show) return y;
      b.root.anchoredPosition = new Vector2(0f, -y);
      float rowH = b.thick + 8f;
      float frameW = (len > 0f ? len : Mathf.Max(32f, max)) + 8f;
      var frame = (RectTransform)b.fill.parent;
      frame.sizeDelta = new Vector2(frameW, rowH);
      float inner = frameW - 8f;
      // A maximum of zero or less shows an empty bar.
      float k = max > 0f ? Mathf.Clamp01(v / max) : 0f;
      float front = b.front.Step(k, fast);
      float back = b.back.Step(k, slow);
      b.shown = back;
      b.fill.sizeDelta = new Vector2(inner * front, b.thick);
      b.trail.sizeDelta = new Vector2(inner * back, b.thick);
      // Donor art is looked up lazily until found, and its colour is copied only when it differs.
      if (b.fastArt == null) b.fastArt = BarImage(fast);
      if (b.slowArt == null) b.slowArt = BarImage(slow);
      if (b.fastArt != null && b.fillImg.color != b.fastArt.color) b.fillImg.color = b.fastArt.color;
      if (b.slowArt != null && b.trailImg.color != b.slowArt.color) b.trailImg.color = b.slowArt.color;
      float since = Time.unscaledTime - b.flashAt;
      bool flashing = since >= 0f && since < 0.8f;
      if (b.flash.enabled != flashing) b.flash.enabled = flashing;
      if (flashing) {
        // sin² with a 0.4 s half-period peaks at 0.2 s and 0.6 s. The fade factor drops from 1 to
        // 0.5 over 0.8 s, so the peaks reach alpha of about 0.48 and 0.34.
        float pulse = Mathf.Sin(since / 0.4f * Mathf.PI);
        pulse *= pulse;
        var col = b.flash.color;
        col.a = 0.55f * pulse * (1f - since / 0.8f * 0.5f);
        b.flash.color = col;
      }
      // Rounding up means any value above zero, such as 0.2, reads at least 1.
      var txt = Mathf.CeilToInt(v).ToString();
      if (b.value.text != txt) b.value.text = txt;
      return y + rowH + RowGap;
    }
    /// <summary>
    /// Leaves root null when the HUD has no root object, and Tick then returns. Children are
    /// created as health, stamina, eitr, food, buffs, power, which sets their draw order. Missing
    /// donor texts fall back to the stamina text, or failing that the health text.
    /// </summary>
    static void Build(Hud h) {
      if (h.m_rootObject == null) return;
      var like = h.m_staminaText != null ? h.m_staminaText : h.m_healthText;
      var tl = new Vector2(0f, 1f);
      var mid = new Vector2(0.5f, 0.5f);
      var left = new Vector2(0f, 0.5f);
      root = Hints.New("ControllerPro_Vitals", h.m_rootObject.transform);
      Hints.Place(root, tl, tl, tl, new Vector2(edgeX, -edgeY), new Vector2(480f, 300f));
      health = MakeBar("health", h.m_healthText != null ? h.m_healthText : like, Find(h.m_healthBarRoot, "border"), Find(h.m_healthBarRoot, "bkg"),
        BarImage(h.m_healthBarFast), new Color(0.78f, 0.2f, 0.16f), Find(h.m_healthPanel, "healthicon"), HealthThick);
      stamina = MakeBar("stamina", h.m_staminaText != null ? h.m_staminaText : like, Find(h.m_staminaBar2Root, "darken"), Find(h.m_staminaBar2Root, "bkg"),
        BarImage(h.m_staminaBar2Fast), new Color(0.95f, 0.76f, 0.2f), null, BarThick);
      eitr = MakeBar("eitr", h.m_eitrText != null ? h.m_eitrText : like, Find(h.m_eitrBarRoot, "darken"), Find(h.m_eitrBarRoot, "bkg"),
        BarImage(h.m_eitrBarFast), new Color(0.56f, 0.48f, 0.91f), null, BarThick);
      // The food plate art is the Image on the parent of the game's first food icon, when there is
      // one.
      var foodBkg = h.m_foodIcons != null && h.m_foodIcons.Length > 0 && h.m_foodIcons[0] != null && h.m_foodIcons[0].transform.parent != null
        ? h.m_foodIcons[0].transform.parent.GetComponent<Image>() : null;
      var food = Hints.New("food", root.transform);
      foodRow = Hints.Place(food, tl, tl, tl, Vector2.zero, new Vector2(400f, FoodBox));
      var foodArt = Find(h.m_healthPanel, "foodicon");
      var foodIcon = Hints.Img(Hints.New("icon", food.transform), foodArt != null ? foodArt.sprite : null, foodArt != null ? foodArt.color : Color.white);
      foodIcon.preserveAspect = true;
      foodIcon.enabled = foodIcon.sprite != null;
      Hints.Place(foodIcon.gameObject, left, left, left, Vector2.zero, new Vector2(Icon, Icon));
      for (int i = 0; i < 3; i++) {
        var slot = Hints.New("food" + i, food.transform);
        // Slots sit at x 42, 88 and 134, past the 32-wide row icon and its 10-unit gap.
        Hints.Place(slot, left, left, left, new Vector2(42f + i * FoodPitch, 0f), new Vector2(FoodBox, FoodBox));
        var plate = Hints.Img(slot, foodBkg != null ? foodBkg.sprite : Hints.Plate(), foodBkg != null ? foodBkg.color : new Color(0f, 0f, 0f, 0.6f));
        if (foodBkg != null) plate.type = foodBkg.type;
        foodIcons[i] = Hints.Img(Hints.New("icon", slot.transform), null, Color.white);
        foodIcons[i].preserveAspect = true;
        Hints.Place(foodIcons[i].gameObject, mid, mid, mid, Vector2.zero, new Vector2(FoodIcon, FoodIcon));
        // Uses the matching game food timer as the text donor, else the shared donor.
        var timeLike = h.m_foodTime != null && h.m_foodTime.Length > i && h.m_foodTime[i] != null ? h.m_foodTime[i] : like;
        foodTimes[i] = Hints.Text(Hints.New("time", slot.transform), timeLike, timeLike.fontSize, Color.white, timeLike.alignment);
        Styled(foodTimes[i], timeLike);
        var br = new Vector2(1f, 0f);
        Hints.Place(foodTimes[i].gameObject, br, br, br, new Vector2(-2f, 2f), new Vector2(25f, 25f));
        foodBoxes[i] = slot;
      }
      // An empty 10×10 placeholder; the buff strip is placed onto it elsewhere, and Tick only sets
      // its position.
      buffSlot = Hints.Place(Hints.New("buffs", root.transform), tl, tl, tl, Vector2.zero, new Vector2(10f, 10f));
      var power = Hints.New("power", root.transform);
      gpRow = Hints.Place(power, tl, tl, tl, Vector2.zero, new Vector2(400f, GpBox));
      var gpBkgArt = Find(h.m_gpRoot, "Bkg");
      var gpBox = Hints.New("box", power.transform);
      Hints.Place(gpBox, left, left, left, Vector2.zero, new Vector2(GpBox, GpBox));
      var gpBkg = Hints.Img(Hints.New("bkg", gpBox.transform), gpBkgArt != null ? gpBkgArt.sprite : Hints.Plate(), gpBkgArt != null ? gpBkgArt.color : new Color(0f, 0f, 0f, 0.6f));
      if (gpBkgArt != null) gpBkg.type = gpBkgArt.type;
      Hints.Place(gpBkg.gameObject, mid, mid, mid, Vector2.zero, new Vector2(GpArt, GpArt));
      gpIcon = Hints.Img(Hints.New("icon", gpBox.transform), null, Color.white);
      gpIcon.preserveAspect = true;
      // The panel's power icon and its background start disabled.
      gpIcon.enabled = false;
      gpBkg.enabled = false;
      Hints.Place(gpIcon.gameObject, mid, mid, mid, Vector2.zero, new Vector2(GpArt, GpArt));
      var nameLike = h.m_gpName != null ? h.m_gpName : like;
      gpName = Hints.Text(Hints.New("name", power.transform), nameLike, nameLike.fontSize, Color.white, TextAlignmentOptions.BottomLeft);
      Styled(gpName, nameLike);
      // The name is pivoted at its bottom and the status at its top, so the two stack above and
      // below the box's mid-line, 76 units right of the box.
      Hints.Place(gpName.gameObject, left, left, new Vector2(0f, 0f), new Vector2(76f, 1f), new Vector2(300f, 22f));
      var statusLike = h.m_gpCooldown != null ? h.m_gpCooldown : like;
      gpStatus = Hints.Text(Hints.New("status", power.transform), statusLike, statusLike.fontSize, Color.yellow, TextAlignmentOptions.TopLeft);
      Styled(gpStatus, statusLike);
      Hints.Place(gpStatus.gameObject, left, left, new Vector2(0f, 1f), new Vector2(76f, -1f), new Vector2(300f, 22f));
    }
    /// <summary>
    /// Frame children are created as background (optional), trail, fill, value, flash. The flash is
    /// then moved right after the background, so it draws under the bars and the number. The
    /// frame's width of 200 only holds until Row resizes it.
    /// </summary>
    static Bar MakeBar(string name, TMP_Text like, Image frameArt, Image bkgArt, Image fillArt, Color fallback, Image iconArt, float thick) {
      var tl = new Vector2(0f, 1f);
      var left = new Vector2(0f, 0.5f);
      var b = new Bar();
      b.thick = thick;
      float rowH = thick + 8f;
      var go = Hints.New(name, root.transform);
      b.root = Hints.Place(go, tl, tl, tl, Vector2.zero, new Vector2(480f, rowH));
      b.icon = Hints.Img(Hints.New("icon", go.transform), iconArt != null ? iconArt.sprite : Hints.Disc(), iconArt != null ? iconArt.color : fallback);
      b.icon.preserveAspect = true;
      // Without icon art, a 10×10 disc in the fallback colour sits at x 11 instead of a 32-unit
      // icon.
      Hints.Place(b.icon.gameObject, left, left, left, Vector2.zero, iconArt != null ? new Vector2(Icon, Icon) : new Vector2(10f, 10f));
      if (iconArt == null) ((RectTransform)b.icon.transform).anchoredPosition = new Vector2(11f, 0f);
      var frameGo = Hints.New("frame", go.transform);
      Hints.Place(frameGo, left, left, left, new Vector2(42f, 0f), new Vector2(200f, rowH));
      var frame = Hints.Img(frameGo, frameArt != null ? frameArt.sprite : Hints.Plate(), frameArt != null ? frameArt.color : new Color(0f, 0f, 0f, 0.7f));
      Tiled(frame, frameArt);
      if (bkgArt != null) {
        var bkg = Hints.Img(Hints.New("bkg", frameGo.transform), bkgArt.sprite, bkgArt.color);
        Tiled(bkg, bkgArt);
        // Stretched to the frame with 4 units taken off each side, matching the bar inset.
        Hints.Place(bkg.gameObject, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(-8f, -8f));
      }
      var fillColor = fillArt != null ? fillArt.color : fallback;
      // A translucent white trail; Row replaces the colour with the slow donor's colour once that
      // art is found.
      var trail = Hints.Img(Hints.New("trail", frameGo.transform), fillArt != null ? fillArt.sprite : null, new Color(1f, 1f, 1f, 0.45f));
      b.trailImg = trail;
      Tiled(trail, fillArt);
      b.trail = Hints.Place(trail.gameObject, left, left, left, new Vector2(Inset, 0f), new Vector2(0f, thick));
      var fill = Hints.Img(Hints.New("fill", frameGo.transform), fillArt != null ? fillArt.sprite : null, fillColor);
      b.fillImg = fill;
      Tiled(fill, fillArt);
      // Fill and trail start 0 wide at the left inset; Row sets their widths every frame.
      b.fill = Hints.Place(fill.gameObject, left, left, left, new Vector2(Inset, 0f), new Vector2(0f, thick));
      b.value = Hints.Text(Hints.New("value", frameGo.transform), like, like.fontSize, like.color, TextAlignmentOptions.Left);
      Styled(b.value, like);
      b.flash = Hints.Img(Hints.New("flash", frameGo.transform), frameArt != null ? frameArt.sprite : Hints.Plate(), new Color(0.9f, 0.12f, 0.08f, 0.75f));
      Tiled(b.flash, frameArt);
      Hints.Place(b.flash.gameObject, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
      b.flash.enabled = false;
      b.flash.transform.SetSiblingIndex(bkgArt != null ? 1 : 0);
      // The value text fills the frame, shifted 8 units right and 1 up.
      Hints.Place(b.value.gameObject, Vector2.zero, Vector2.one, left, new Vector2(8f, 1f), new Vector2(-8f, 0f));
      return b;
    }
    /// <summary>
    /// Width and height of the rect's world corners, rounded to whole units; '-' for a missing
    /// rect.
    /// </summary>
    static string Px(RectTransform rt) {
      if (rt == null) return "-";
      rt.GetWorldCorners(q);
      float w = Mathf.Abs(q[2].x - q[0].x);
      return w.ToString("0") + "x" + Mathf.Abs(q[2].y - q[0].y).ToString("0");
    }
    // One-time on-screen size report, two seconds after the panel first shows.
    static void Measure(Hud h) {
      if (measured) return;
      if (shownAt < 0f) { shownAt = Time.unscaledTime; return; }
      if (Time.unscaledTime - shownAt < 2f) return;
      measured = true;
      var gameFood = h.m_foodIcons != null && h.m_foodIcons.Length > 0 && h.m_foodIcons[0] != null ? h.m_foodIcons[0].transform.parent as RectTransform : null;
      var gameIcon = Find(h.m_healthPanel, "healthicon");
      Plugin.Log.LogInfo(
        "Vitals measured on screen (px): health frame ours " + Px((RectTransform)health.fill.parent) +
        " game " + Px(h.m_healthBarRoot) +
        " | stamina frame ours " + Px((RectTransform)stamina.fill.parent) +
        " game " + Px(h.m_staminaBar2Root) +
        " | food slot ours " + Px((RectTransform)foodBoxes[0].transform) +
        " game " + Px(gameFood) +
        " | health icon ours " + Px((RectTransform)health.icon.transform) +
        " game " + Px(gameIcon != null ? gameIcon.rectTransform : null) +
        " | power box ours " + Px((RectTransform)gpIcon.transform.parent) +
        " game " + Px(h.m_gpRoot) +
        " | scale ours " + root.transform.lossyScale.x.ToString("0.000") +
        " game panel " + (h.m_healthPanel != null ? h.m_healthPanel.lossyScale.x.ToString("0.000") : "-") +
        " | health rotation " + (h.m_healthBarRoot != null ? h.m_healthBarRoot.localEulerAngles.ToString() : "-") +
        " | health fast " + BarLog(h.m_healthBarFast) +
        " slow " + BarLog(h.m_healthBarSlow));
    }
    // The panel's edge offsets: the map's picture gaps at the bottom-left,
    // else the space right of and above the small minimap's corner.
    static void Edges(Transform canvasSpace) {
      // Screen-space distances are divided by the canvas's lossy scale to get canvas units.
      if (canvasSpace == null) return;
      var cs = Mathf.Max(0.0001f, canvasSpace.lossyScale.x);
      float x, y;
      if (Plugin.VitalsBottomLeft) {
        // At the bottom-left, offsets change only when the map's gap query succeeds.
        if (MapPlace.PicGaps(out x, out y)) { edgeX = x / cs; edgeY = y / cs; }
        return;
      }
      var map = Minimap.instance;
      var small = map != null && map.m_smallRoot != null ? map.m_smallRoot.transform as RectTransform : null;
      if (small == null || !small.gameObject.activeInHierarchy) return;
      small.GetWorldCorners(mc);
      // mc[2] is the small map's top-right corner. Example: screen 1920 wide, corner at 1900,
      // canvas scale 2 gives x = 10. Values outside 0–400 are rejected.
      x = (Screen.width - mc[2].x) / cs;
      y = (Screen.height - (mc[2].y - MapPlace.ShiftY)) / cs;
      if (x >= 0f && x < 400f) edgeX = x;
      if (y >= 0f && y < 400f) edgeY = y;
    }
    static string BarLog(GuiBar g) {
      var img = BarImage(g);
      if (g == null) return "-";
      return "colour " + (img != null ? img.color.ToString() : "-") + " fill " + g.m_smoothFill + " drain " + g.m_smoothDrain +
        " speed " + g.m_smoothSpeed + " delay " + g.m_changeDelay;
    }
    /// <summary>
    /// The bar's Image lives on its m_bar object; null when either is missing.
    /// </summary>
    static Image BarImage(GuiBar g) {
      if (g == null || g.m_bar == null) return null;
      return g.m_bar.GetComponent<Image>();
    }
    /// <summary>
    /// Returns the first Image with exactly this name, searching inactive children too, in
    /// GetComponentsInChildren order.
    /// </summary>
    static Image Find(RectTransform under, string name) {
      if (under == null) return null;
      foreach (var img in under.GetComponentsInChildren<Image>(true))
        if (img.name == name) return img;
      return null;
    }
  }
}
