using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro;

// Keeps the mod's hint toggle and the game's own key hints setting in step.
internal static class HintsLink
{
    public static void FromMod()
    {
        int want = Plugin.ShowButtonHints.Value ? 1 : 0;
        // A missing key reads as 1, hints on. Returning on a match skips the save and the
        // ApplySettings call.
        if (PlatformPrefs.GetInt("KeyHints", 1) == want) return;
        PlatformPrefs.SetInt("KeyHints", want);
        // A failed save is only logged; the value is already set for this session and the game is
        // still told to apply it.
        try { PlatformPrefs.Save(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Button hints: the game's setting not saved: " + e.Message); }
        // ApplySettings fires Patch_KeyHintsApply, which reads the value just written and finds it
        // equal, so the two directions do not bounce.
        if (KeyHints.instance != null) KeyHints.instance.ApplySettings();
    }

    public static void FromGame()
    {
        bool on = PlatformPrefs.GetInt("KeyHints", 1) == 1;
        // Writes only on a difference, and tolerates the config entry not existing yet.
        if (Plugin.ShowButtonHints != null && Plugin.ShowButtonHints.Value != on)
            Plugin.ShowButtonHints.Value = on;
    }
}

// If the hint settings change while the game is open, follow them.
[HarmonyPatch(typeof(KeyHints), nameof(KeyHints.ApplySettings))]
internal static class Patch_KeyHintsApply
{
    private static void Postfix()
    {
        try { HintsLink.FromGame(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Button hints: " + e.Message); }
    }
}

// Keep the remapped keys from reaching the game. GetButtonDown/Up(name) asks for
// exactly one input the game has set; turning that answer false is the whole
// remap.

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
internal static class Patch_GetButtonDown
{
    private static void Postfix(string name, ref bool __result)
    {
        // Bypass lets every read through untouched.
        if (Core.Bypass) return;

        // With blocking on, every gamepad button read is false.
        if (ModSettings.Blocking && name.StartsWith("Joy")) { __result = false; return; }
        if (Core.PadRadialLt && name == "JoyRadial") { __result = false; return; }
        if (name == "JoyMap" && ModSettings.MenuButtonUp) { __result = false; return; }

        // LT and Select as a chord: the press that forms it must not open the
        // menus.
        if ((name == "JoyChat" || name == "JoyMap") && ModSettings.LtSelectChord) { __result = false; return; }

        if ((name == "JoyMenu" || name == "JoyToggleHUD") && __result && Favorites.QuickChord) { __result = false; return; }
        // The stick rules match names that begin with "JoyLS" and are longer than nine characters.
        if (Cursor.On)
        {
            // A stick repeating a nav or scroll binding would drag the menu across
            // while the pointer owns it; the buttons still pass
            if (name.Length > 9 && name[3] == 'L' && name[4] == 'S') { __result = false; return; }

            // No menu selection exists while the pointer has moved on
            if (Cursor.OffGrid && name == "JoyButtonA") { __result = false; return; }
        }

        // The chord's own buttons may not reach the game during the assignment
        // or on the frame it ends
        if ((Core.Assigning || Time.frameCount == Core.AssignEndFrame)
            && (name == "JoyMenu" || name == "JoyStart" || name == "JoyToggleHUD"
             || name == "JoyTabLeft" || name == "JoyTabRight" || name == "JoyLBumper" || name == "JoyRBumper"))
        {
            __result = false; return;
        }

        // Favorites use the trigger, so the game gives the keys they take no other job
        if (Core.FavLT && Core.TakenByFavorites(name)) { __result = false; return; }

        if (Core.FavFace && Core.InGuiUpdate && name == "JoyButtonY") { __result = false; return; }

        // The hud picker uses the face button.
        if (HudPick.TakesY && Core.InGuiUpdate && name == "JoyButtonY") { __result = false; return; }

        // Swallow is asked only about a real press.
        if (__result && Deposit.Swallow(name)) { __result = false; return; }

        // The hotbar keys do not reach the game while favorites own the world.
        if (Core.FavWorld && (name == "JoyHotbarLeft" || name == "JoyHotbarRight" || name == "JoyHotbarUse")) { __result = false; return; }

        // While the owned press is still down, its key answers from the mod's injected press
        if (Core.FavWorld && Core.DownOwned)
        {
            // Answers from the injected press even when the real read was false, so this must come
            // before the early return on a false result below.
            if (Core.DownIsGP && name == "JoyGP") { __result = Core.TakeInject(); return; }
            if (!Core.DownIsGP && name == "JoySit") { __result = false; return; }
        }

        // Every rule past here only turns a press into no press, so a read that is already false
        // needs none of them.
        if (!__result) return;

        // InGuiUpdate is true only between InventoryGui.Update's prefix and postfix, so only the
        // inventory's own reads lose Y and B.
        if (Core.InGuiUpdate)
        {
            if (Core.SuppressY && name == "JoyButtonY") { __result = false; return; }

            if (Core.SuppressB && name == "JoyButtonB") { __result = false; return; }
        }

        // Face buttons stay off the grids while the mod owns them
        if (Core.InGridUpdate
            && (Core.SuppressGridAll || (Core.SuppressA && name == "JoyButtonA")
                || (Core.SuppressAX && (name == "JoyButtonA" || name == "JoyButtonX")) || (Core.SuppressX && name == "JoyButtonX")))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
internal static class Patch_GetButtonUp
{
    private static void Postfix(string name, ref bool __result)
    {
        // Only the first, second and Deposit rules honour Bypass; the favorites and JoySit rules
        // apply even under it.
        if (!Core.Bypass && ModSettings.Blocking && name.StartsWith("Joy")) { __result = false; return; }
        if (!Core.Bypass && Core.PadRadialLt && name == "JoyRadial") { __result = false; return; }
        if (Core.FavLT && Core.TakenByFavorites(name)) { __result = false; return; }

        // The up of a button whose down its owner took
        if (__result && !Core.Bypass && Deposit.Swallow(name)) { __result = false; return; }
        // While the owned press is held, JoySit's up comes from the injected press, whatever the
        // real read was.
        if (Core.FavWorld && Core.DownOwned && !Core.DownIsGP && name == "JoySit") __result = Core.TakeInject();
    }
}

// While the LT chord is on, the radial key's hold time reads as zero.
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonPressedTimer))]
internal static class Patch_GetButtonPressedTimer
{
    private static void Postfix(string name, ref float __result)
    {
        // Any hold-time check on the radial key sees no held time while the trigger belongs to
        // favorites.
        if (Core.FavLT && name == "JoyRadial") __result = 0f;
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
internal static class Patch_GetButton
{
    private static void Postfix(string name, ref bool __result)
    {
        // Nothing here turns a read true, so false reads and Bypass leave early.
        if (!__result || Core.Bypass) return;
        if (ModSettings.Blocking && name.StartsWith("Joy")) { __result = false; return; }
        if (Core.PadRadialLt && name == "JoyRadial") { __result = false; return; }
        if (name == "JoyMap" && ModSettings.MenuButtonUp) { __result = false; return; }

        // Same chord as the down read
        if ((name == "JoyChat" || name == "JoyMap") && ModSettings.LtSelectChord) { __result = false; return; }

        if (Remap.NoCrouch && name == "JoyCrouch") { __result = false; return; }

        if (Deposit.Swallow(name)) { __result = false; return; }

        // While the pointer is active, moving the stick must not also move the selection
        if (Cursor.On && name.Length > 9 && name[3] == 'L' && name[4] == 'S') { __result = false; return; }

        if (Core.FavLT && Core.TakenByFavorites(name)) { __result = false; return; }

        // The grid's own trigger reads are held off while the mod owns the triggers
        if (Core.InGridUpdate && Core.SuppressTriggers && (name == "JoyLTrigger" || name == "JoyRTrigger")) { __result = false; return; }

        if (Core.FavWorld && Core.DownOwned && !Core.DownIsGP && name == "JoySit")
            __result = false;
    }
}

// Marks the reads made during the inventory grid's gamepad update as belonging to the grid.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGamepad))]
internal static class Patch_GridGamepad
{
    private static void Prefix() => Core.InGridUpdate = true;
    /// <summary>
    /// Runs even when UpdateGamepad throws, so InGridUpdate cannot stay set for unrelated reads.
    /// </summary>
    private static void Finalizer() => Core.InGridUpdate = false;
}

// The gamepad work runs around the inventory's own update.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class Patch_GuiUpdate
{
    private static void Prefix(InventoryGui __instance)
    {
        // A failing BeginFrame is handed to Core.Fail and the flag is still set, so the update
        // goes ahead.
        try { Core.BeginFrame(__instance); }
        catch (System.Exception e) { Core.Fail(e); }
        Core.InGuiUpdate = true;
    }

    /// <summary>
    /// The flag is cleared before Process, so reads made by the mod's own work are not taken for
    /// the inventory's reads.
    /// </summary>
    private static void Postfix(InventoryGui __instance)
    {
        Core.InGuiUpdate = false;
        var s = Perf.Now();
        try { Core.Process(__instance); }
        catch (System.Exception e) { Core.Fail(e); }
        Perf.Lap("inventory", s);
    }

    /// <summary>
    /// A postfix does not run when Update throws; this does, so InGuiUpdate never stays true into
    /// later reads.
    /// </summary>
    private static void Finalizer()
    {
        Core.InGuiUpdate = false;
    }
}

// Measures the mod's own work per frame and logs a hitch whenever a long frame
// had a noticeable share of mod work, naming the part that took the most.
internal static class Perf
{
    /// <summary>
    /// Ticks to milliseconds; at a 10 MHz frequency each tick is 0.0001 ms.
    /// </summary>
    private static readonly double ToMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    private static double frameMs, worstMs;
    private static double minuteSum, minuteWorst;
    private static int frames;
    private static string worstPart = "-", minuteWorstPart = "-";
    private static float minuteFrom = -1f;

    public static long Now() => System.Diagnostics.Stopwatch.GetTimestamp();

    // Adds the span since the given timestamp to the frame's total and returns now.
    public static long Lap(string part, long from)
    {
        long now = Now();
        // E.g. 25,000 ticks at 10 MHz give 2.5 ms.
        double ms = (now - from) * ToMs;
        frameMs += ms;
        // The worst part is the single longest lap; two laps with the same name are not added
        // together.
        if (ms > worstMs) { worstMs = ms; worstPart = part; }
        return now;
    }

    // Once per frame.
    public static void Frame()
    {
        float now = Time.unscaledTime;
        float spentMs = Time.unscaledDeltaTime * 1000f;
        // Logged only past 50 ms (under 20 fps), with at least 5 ms of mod work, and never on the
        // first frame. 80 ms with 6.2 ms logs; 80 ms with 3 ms does not.
        if (spentMs > 50f && minuteFrom >= 0f && frameMs >= 5.0)
            Plugin.Log.LogInfo("Performance: hitch, the frame took " + spentMs.ToString("0")
                + " ms; Controller Support Plus's share " + frameMs.ToString("0.00")
                + " ms (most in " + worstPart + ": " + worstMs.ToString("0.00") + " ms)");

        minuteSum += frameMs;
        frames++;
        if (frameMs > minuteWorst) { minuteWorst = frameMs; minuteWorstPart = worstPart; }

        if (minuteFrom < 0f) minuteFrom = now;
        else if (now - minuteFrom >= 60f && frames > 0)
        {
            minuteFrom = now;
            minuteSum = 0; minuteWorst = 0; frames = 0;
        }

        // Laps taken after this call count toward the next frame.
        frameMs = 0; worstMs = 0; worstPart = "-";
    }
}

// With the equip ring on, the game's action bar stays hidden; the ring at the
// crosshair shows the progress instead.
[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateActionProgress))]
internal static class Patch_ActionBar
{
    private static void Postfix(Hud __instance)
    {
        if (Plugin.EquipRing && __instance.m_actionBarRoot != null
            && __instance.m_actionBarRoot.activeSelf)
            __instance.m_actionBarRoot.SetActive(false);
    }
}

// Swaps the crosshair for a dot while a gamepad is in use, and draws the action
// progress as a ring around it with an optional label beside it.
[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
internal static class Patch_Crosshair
{
    private const float Dot = 6f;
    private const float RingSize = 26f;   // diameter
    private const float Linger = 0.15f;   // the ring holds full this long after the action ends
    private const float LabelGap = 10f;
    private const float LabelFade = 0.15f;

    // the replacements: the dot's disc in the drawn size, the ring in cursor colors
    private static Sprite cross;
    private static Vector2 crossSize;
    private static bool saved, dotted;
    private static Image owner;
    private static GameObject ring;
    private static Image ringTrack, ringFill;
    private static float lastProgress, fullUntil = -1f;
    private static bool dotHidden;
    private static TMPro.TMP_Text ringText;
    private static float labelAlpha = 1f; // follows the game's hover-name fade
    private static string label = "", shownLabel = "";

    private static void Postfix(Hud __instance)
    {
        try
        {
            Image img = __instance.m_crosshair;
            if (img == null) return;
            RectTransform r = img.rectTransform;
            // A new world's HUD brings its own crosshair, kept and swapped afresh.
            if (img != owner) { owner = img; saved = false; dotted = false; dotHidden = false; }
            // The game's own sprite and size are kept once, so switching back restores them.
            if (!saved) { cross = img.sprite; crossSize = r.sizeDelta; saved = true; }

            // Swap only on transitions: with the mod off (or a mouse in hand) the restore runs once.
            bool want = Plugin.Enabled.Value && Plugin.DotCrosshair.Value && ZInput.IsGamepadActive();
            if (want != dotted)
            {
                dotted = want;
                img.sprite = want ? Hints.Disc() : cross;
                r.sizeDelta = want ? new Vector2(Dot, Dot) : crossSize;
            }
            var start = Perf.Now();
            Progress(__instance, r);
            Perf.Lap("crosshair ring", start);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Crosshair: " + e.Message); }
    }

    // The progress ring rides the crosshair.
    private static void Progress(Hud h, RectTransform cross)
    {
        var me = Player.m_localPlayer;
        float p = -1f;
        Player.MinorActionData act = null;
        if (Plugin.EquipRing && me != null && cross.gameObject.activeInHierarchy)
        {
            me.GetActionProgress(out var what, out var progress, out act);
            // With "VanillaBarsOnly" only actions longer than 0.5 s get the ring; otherwise any
            // action with a duration above zero. The label needs more than 0.5 s either way.
            float need = Plugin.EquipRingFor.Value == "VanillaBarsOnly" ? 0.5f : 0f;
            if (!string.IsNullOrEmpty(what) && act != null && act.m_duration > need)
            { p = Mathf.Clamp01(progress); label = act.m_duration > 0.5f && Localization.instance != null ? Localization.instance.Localize(what) : ""; }
        }
        float now = Time.unscaledTime;
        // An action that stops past 85% shows a full ring for 0.15 s instead of vanishing, e.g.
        // ending at 0.9. Since lastProgress becomes -1 next frame, the hold is armed once.
        if (p < 0f && lastProgress > 0.85f) fullUntil = now + Linger;  // the ring completes its close on a short hold
        lastProgress = p;
        bool full = p < 0f && now < fullUntil;
        bool visible = p >= 0f || full;

        if (ring == null)
        {
            // The ring is built on the first visible frame and never when nothing shows.
            if (!visible) return;  // cheap when idle
            Vector2 mid = new Vector2(0.5f, 0.5f);
            // parented to the cross's parent with its position copied every frame
            ring = Hints.New("ControllerPro_ActionRing", cross.parent);
            Hints.Place(ring, mid, mid, mid, Vector2.zero, new Vector2(RingSize, RingSize));
            ringTrack = Hints.Img(Hints.New("track", ring.transform), Hints.Ring(), new Color(1f, 1f, 1f, 0.12f));
            Hints.Place(ringTrack.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            ringFill = Hints.Img(Hints.New("fill", ring.transform), Hints.Ring(), Color.white);
            Hints.Place(ringFill.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            ringFill.type = Image.Type.Filled;
            ringFill.fillMethod = Image.FillMethod.Radial360;
            ringFill.fillOrigin = (int)Image.Origin360.Top;
            ringFill.fillClockwise = true;
            ringTrack.raycastTarget = ringFill.raycastTarget = false;

            // The label copies the hover name's font and color, else the action name's. The label
            // is made only with the ring, so if both are null it never appears.
            var hover = h.m_hoverName != null ? h.m_hoverName : h.m_actionName;
            if (hover != null)
            {
                Vector2 left = new Vector2(0f, 0.5f);
                ringText = Hints.Text(Hints.New("label", ring.transform), hover, hover.fontSize, hover.color, TMPro.TextAlignmentOptions.MidlineLeft);
                if (ringText.font != null)
                    ringText.fontSharedMaterial = ringText.font.material;
                ringText.enableWordWrapping = false;
                ringText.raycastTarget = false;
                // Pinned to the ring's right edge with a left pivot: 10 px gap, 400 px wide, one
                // ring high.
                Hints.Place(ringText.gameObject, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f),
                            left, new Vector2(LabelGap, 0f), new Vector2(400f, RingSize));
            }
        }

        if (ringText != null)
        {
            // During the linger p is -1, so the last label stays shown.
            if (p >= 0f) shownLabel = label;
            bool want = visible && Plugin.EquipRingLabel.Value && !string.IsNullOrEmpty(shownLabel);
            if (ringText.gameObject.activeSelf != want) ringText.gameObject.SetActive(want);
            if (want && ringText.text != shownLabel) ringText.text = shownLabel;
            // the ring label fades out while the game's hover name shows, and back in when it clears
            var vanilla = h.m_hoverName;
            bool vanillaOn = vanilla != null && vanilla.gameObject.activeInHierarchy && vanilla.enabled && !string.IsNullOrEmpty(vanilla.text);
            // A step of dt/0.15 makes a full fade take 0.15 s, about 9 frames at 60 fps. The alpha
            // keeps tracking even while the label is hidden.
            labelAlpha = Mathf.MoveTowards(labelAlpha, vanillaOn ? 0f : 1f, Time.unscaledDeltaTime / LabelFade);
            if (want) ringText.alpha = labelAlpha;
        }
        if (ring.activeSelf != visible) ring.SetActive(visible);
        var dot = h.m_crosshair;
        // Hides the dot through its renderer alpha instead of SetActive, so the crosshair object
        // stays active and the activeInHierarchy check in Progress keeps passing while the ring
        // shows.
        if (dot != null && dotHidden != visible) { dotHidden = visible; dot.canvasRenderer.SetAlpha(visible ? 0f : 1f); }
        if (!visible) return;
        // The ring hangs off the cross's parent, so it follows the cross only through this copy.
        ring.transform.position = cross.position;
        ringFill.fillAmount = full ? 1f : p;
    }
}

// The player takes no input while the mod's settings panel or the hud picker is open.
[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
internal static class Patch_TakeInput
{
    /// <summary>
    /// Runs after the game's own checks, so it can only take input away.
    /// </summary>
    private static void Postfix(ref bool __result) { if (ModSettings.Open || HudPick.Open) __result = false; }
}

[HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
internal static class Patch_KeyHints
{
    private static void Postfix(KeyHints __instance)
    {
        // While the mod's settings panel is open with hints on, the combat hints show
        // and the inventory hints are put away.
        var start = Perf.Now();
        // Shows the combat hints while the settings panel is open, even with the inventory open.
        if (ModSettings.Open && Plugin.ShowButtonHints.Value)
        {
            if (__instance.m_combatHints != null && !__instance.m_combatHints.activeSelf) __instance.m_combatHints.SetActive(true);
            if (__instance.m_inventoryHints != null) __instance.m_inventoryHints.SetActive(false);
            if (__instance.m_inventoryWithContainerHints != null) __instance.m_inventoryWithContainerHints.SetActive(false);
        }

        // The gameplay hint lines get the mod's button names and icons.
        try
        {
            HudHints.ApplyAll(__instance.m_combatHints, true);
            HudHints.ApplyAll(__instance.m_buildHints, false);
            HudHints.ApplyAll(__instance.m_radialHints, false, true);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("HUD hints: " + ex.Message); }
        Perf.Lap("gameplay hints", start);

        if (Plugin.Enabled.Value && (ZInput.IsGamepadActive() || Plugin.KbmPreset))
        {
            if (!Plugin.ShowButtonHints.Value)
            {
                // With hints turned off, the gameplay hint panels are put away.
                if (__instance.m_combatHints != null && __instance.m_combatHints.activeSelf) __instance.m_combatHints.SetActive(false);
                if (__instance.m_buildHints != null && __instance.m_buildHints.activeSelf) __instance.m_buildHints.SetActive(false);
                if (__instance.m_radialHints != null && __instance.m_radialHints.activeSelf) __instance.m_radialHints.SetActive(false);
            }
        }

        bool live = Plugin.Enabled.Value && Plugin.ShowHints.Value && ZInput.IsGamepadActive() && InventoryGui.IsVisible();
        // Inventory hints are hidden only while the strip shows or a live gamepad inventory with the
        // strip on is up, and only with HideVanillaHints on.
        if (!Core.StripShowing && !live) return;
        if (!Plugin.HideVanillaHints.Value) return;

        if (__instance.m_inventoryHints != null) __instance.m_inventoryHints.SetActive(false);
        if (__instance.m_inventoryWithContainerHints != null) __instance.m_inventoryWithContainerHints.SetActive(false);
    }
}

internal static class CursorLook
{
    // the circles swell under the pointer and relax on leaving, across a tenth of a second
    private const float Grow = 0.25f, Ease = 0.1f;

    // only the circles swell; the dot is scaled on its own
    private static readonly string[] Rings = { "ring", "shade", "holdTrack", "holdFill" };

    public static void Hover(GameObject root, ref float k, bool over)
    {
        if (root == null) return;
        // k runs 0 to 1 and covers the whole range in 0.1 s; the caller keeps it per cursor.
        k = Mathf.MoveTowards(k, over ? 1f : 0f, Time.unscaledDeltaTime / Ease);
        // Smoothstep of k: 0.5 stays 0.5, 0.25 becomes 0.156.
        float s = k * k * (3f - 2f * k);
        // At k = 0 the circles are at 1 and the dot at full size; at k = 1 the circles are at 1.25
        // and the dot at 0.
        float scale = 1f + Grow * s, fade = 1f - s;
        var up = new Vector3(scale, scale, 1f); // round parts swell...
        var down = new Vector3(fade, fade, 1f); // ...while the dot shrinks to nothing
        for (int i = 0; i < Rings.Length; i++)
        {
            var t = root.transform.Find(Rings[i]);
            // Writes only on a change.
            if (t != null && t.localScale != up) t.localScale = up;
        }
        var dot = root.transform.Find("dot");
        if (dot != null && dot.localScale != down) dot.localScale = down;
    }
}
