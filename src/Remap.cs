/*
 * Turns raw gamepad presses into the PRO layout's actions: a B tap dodges and a B hold sneaks, LB
 * and RB pressed together start the guardian power, and the right stick click can sheathe. Update
 * reads the buttons each frame and leaves one-shot pending flags. The SetControls prefix uses them
 * to rewrite the inputs the game is about to apply, and the postfix then performs the dodge. An RB
 * press can be held back for a short grace time so it can still join a chord; if no chord forms,
 * it is replayed as RB's own input. Patch_GamepadMap relabels the controller picture, and ProLabel
 * keeps those labels from being overwritten.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ControllerPro
{
    static class Remap
    {
        /// <summary>
        /// Reflection handles that may be null if a member is not found; each use checks for null
        /// before invoking.
        /// </summary>
        static readonly MethodInfo M_Dodge = AccessTools.Method(typeof(Player), "Dodge");
        static readonly MethodInfo M_TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        static readonly FieldInfo F_moveDir = AccessTools.Field(typeof(Character), "m_moveDir");
        static readonly FieldInfo F_lookDir = AccessTools.Field(typeof(Character), "m_lookDir");

        public static bool Active;      // B is a dodge
        public static bool Chord;        // bumpers resolved into power
        public static bool Grace;        // RB seen, waiting to see whether it joins a chord

        /// <summary>
        /// The pending flags carry one-shot requests from Update to the next Controls call, which
        /// clears them; doDodge carries the dodge from the prefix to the postfix of the same
        /// SetControls call.
        /// </summary>
        static bool pendingDodge, pendingCrouch, pendingRb, doDodge;

        // B: tap dodges, hold sneaks.
        static bool bWas, bTracking, bFired;
        /// <summary>
        /// Unscaled time, so the hold timing is not affected by the game's time scale.
        /// </summary>
        static float bStart;

        // Bumpers: chord window and power.
        static float lbAt = -10f, rbAt = -10f, chordAt, graceAt;
        /// <summary>
        /// The previous-frame states give press edges; powerDone stops a single chord from starting
        /// the power more than once.
        /// </summary>
        static bool lbWas, rbWas, powerDone;

        // Right stick click sheathes instead of sneaking on this layout.
        public static bool NoCrouch;
        static bool rsWas;

        /// <summary>
        /// Called after a patch throws, so that no pending input or chord state stays stuck; the
        /// edge and timing fields are kept.
        /// </summary>
        public static void Reset()
        {
            Active = Chord = Grace = false;
            pendingDodge = pendingCrouch = pendingRb = doDodge = bTracking = false;
            NoCrouch = false;
        }

        /// <summary>
        /// Sheathing on the stick click needs its own setting plus the whole dodge layout.
        /// </summary>
        public static bool DodgeLayout() => Plugin.RemapDodge.Value && Pro.On;
        public static bool SheatheLayout() => Plugin.SheatheOnRs.Value && DodgeLayout();

        static readonly MethodInfo M_RightItem = AccessTools.Method(typeof(Humanoid), "GetRightItem");
        static readonly MethodInfo M_LeftItem = AccessTools.Method(typeof(Humanoid), "GetLeftItem");
        static readonly MethodInfo M_ShowHands = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
        /// <summary>
        /// With either hand holding an item, the items are put away unless the player is attacking
        /// or dodging; with empty hands they are drawn again, unless the player is swimming off the
        /// ground or dodging.
        /// </summary>
        static void Sheathe(Player p)
        {
            if (M_RightItem == null || M_LeftItem == null || M_ShowHands == null) return;

            if (M_RightItem.Invoke(p, null) != null || M_LeftItem.Invoke(p, null) != null)
            {
                if (!p.InAttack() && !p.InDodge())
                    p.HideHandItems(false, true);
            }
            else if ((!p.IsSwimming() || p.IsOnGround()) && !p.InDodge())
                M_ShowHands.Invoke(p, new object[] { false, true });
        }

        // Reads the raw buttons, which the game's layout remap does not touch.
        public static void Update()
        {
            Player p = Player.m_localPlayer;
            // Input counts only with a gamepad active, no menu, inventory, radial or build
            // selection open, and the game's own TakeInput check passing.
            bool usable = Plugin.Enabled.Value && p != null && ZInput.IsGamepadActive() &&
                !ModSettings.Blocking && !InventoryGui.IsVisible() && !Hud.InRadial() &&
                !Hud.IsPieceSelectionVisible() && M_TakeInput != null &&
                (bool)M_TakeInput.Invoke(p, null);

            float now = Time.unscaledTime;
            Active = usable && DodgeLayout() && M_Dodge != null && !p.InPlaceMode() && !Core.FavFace;

            bool held = Core.RawHeld("JoyDodge");
            // A press is the frame where the button turns held.
            bool bDown = held && !bWas;
            bWas = held;

            if (!Active) { bTracking = false; }
            else
            {
                if (bDown) { bTracking = true; bFired = false; bStart = now; }
                if (bTracking)
                {
                    // The hold time has a floor of 0.1 seconds: with SneakHold at 0.3, holding 0.3
                    // seconds sneaks once, and releasing sooner dodges.
                    if (held && !bFired && now - bStart >= Mathf.Max(0.1f, Plugin.SneakHold.Value))
                    { bFired = true; pendingCrouch = true; }
                    // A release after the sneak has fired adds nothing.
                    if (!held)
                    { if (!bFired) pendingDodge = true; bTracking = false; }
                }
            }

            // Unlike usable, this flag does not depend on menus, so NoCrouch stays set while a
            // menu is open; the sheathe itself still needs usable.
            bool noCrouch = p != null && Plugin.Enabled.Value && ZInput.IsGamepadActive() &&
                SheatheLayout() && !p.InPlaceMode();
            NoCrouch = noCrouch;
            bool rs = Core.RawHeld("JoyCrouch");
            bool rsDown = rs && !rsWas;
            rsWas = rs;

            if (noCrouch && usable && rsDown && !ZInput.GetButton("JoyAltKeys")) Sheathe(p);

            bool lb = Core.RawHeld("JoyLBumper"), rb = Core.RawHeld("JoyRBumper");
            bool rbNow = rb && !rbWas;
            // Press times are recorded before the usable check, so they are current when the chord
            // logic runs again.
            if (lb && !lbWas) lbAt = now;
            if (rbNow) rbAt = now;
            lbWas = lb; rbWas = rb;

            // pendingRb is not cleared here, so an RB already released from grace is still
            // applied.
            if (!usable || !Plugin.PowerChord.Value || !Pro.On || p.InPlaceMode())
            { Chord = Grace = false; return; }

            // The window has a floor of 0.02 seconds, and the grace time never exceeds it.
            float window = Mathf.Max(0.02f, Plugin.ChordWindow.Value);
            float grace = Mathf.Min(Plugin.ChordGrace.Value, window);

            // Both held, with presses close in time: with a 0.15 second window, LB at 10.00 and RB
            // at 10.10 differ by 0.10 and form a chord.
            if (!Chord && lb && rb && Mathf.Abs(lbAt - rbAt) <= window)
            { Chord = true; Grace = false; powerDone = false; chordAt = now; }

            if (Chord)
            {
                // The chord lasts until both bumpers are released, so letting go of one still
                // keeps the bumpers from attacking or blocking.
                if (!lb && !rb) { Chord = false; return; }
                if (!powerDone && lb && rb)
                {
                    // When the power is not ready, the game is asked once and the chord is done;
                    // when it is ready, the start is tried each frame until it succeeds or 1.5
                    // seconds pass.
                    if (!PowerReady(p)) { p.StartGuardianPower(); powerDone = true; }
                    else if (p.StartGuardianPower() || now - chordAt > 1.5f) powerDone = true;
                }
                return;
            }

            // Grace starts only on an RB press with grace time set, LB not held longer than the
            // window, and the power ready; otherwise RB goes through at once.
            if (rbNow && grace > 0f && !(lb && now - lbAt > window) && PowerReady(p))
            { Grace = true; graceAt = now; }

            // Once the grace time runs out without a chord, the RB press is queued for replay.
            if (Grace && now - graceAt >= grace) { Grace = false; pendingRb = true; }
        }

        static bool PowerReady(Player p)
        {
            // Ready means a power is set and its cooldown has run out.
            p.GetGuardianPowerHUD(out StatusEffect se, out float cd);
            return se != null && cd <= 0f;
        }

        // Rewrites the inputs the game is about to apply.
        public static void Controls(ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool crouch, ref bool dodge)
        {
            // RB drives attack on Alternative 1 and secondary attack on the other layouts, so each
            // branch picks the pair to clear or set.
            bool alt1 = ZInput.InputLayout == InputLayout.Alternative1;

            // A chord outranks grace, and grace outranks the replay; pendingRb waits until neither
            // a chord nor grace is active.
            if (Chord)
            {
                if (alt1) attack = attackHold = block = blockHold = false;
                else secondaryAttack = secondaryAttackHold = false;
            }
            else if (Grace)
            {
                if (alt1) attack = attackHold = false;
                else secondaryAttack = secondaryAttackHold = false;
            }
            else if (pendingRb)
            {
                pendingRb = false;
                if (alt1) attack = attackHold = true;
                else secondaryAttack = secondaryAttackHold = true;
            }

            // While the layout is active the game's own dodge is always dropped, so B only acts
            // through this code.
            if (Active || pendingDodge) dodge = false;
            if (pendingCrouch) { pendingCrouch = false; crouch = true; }
            // The dodge is handed to AfterControls.
            doDodge = pendingDodge;
            pendingDodge = false;
        }

        // Dodge runs after the game has applied the inputs, so it follows the
        // current move direction; with the stick at rest it goes backwards.
        public static void AfterControls(Player p)
        {
            if (!doDodge) return;
            doDodge = false;

            if (M_Dodge == null || F_moveDir == null || F_lookDir == null) return;
            Vector3 dir = (Vector3)F_moveDir.GetValue(p);
            // A stick near rest, below 0.1, dodges backwards, away from the flattened look
            // direction.
            if (dir.magnitude < 0.1f)
            {
                dir = -(Vector3)F_lookDir.GetValue(p);
                dir.y = 0f;
                dir.Normalize();
            }
            M_Dodge.Invoke(p, new object[] { dir });
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    static class Patch_SetControls
    {
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool crouch, ref bool dodge)
        {
            // Only the local player's inputs are rewritten.
            if (__instance != Player.m_localPlayer) return;
            try { Remap.Controls(ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold, ref crouch, ref dodge); }
            catch (Exception e) { Remap.Reset(); Core.Fail(e); }
        }
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { Remap.AfterControls(__instance); }
            catch (Exception e) { Remap.Reset(); Core.Fail(e); }
        }
    }

    // The controller picture reads its labels from the game's own layout, so
    // on PRO the buttons PRO moves are relabelled after the game's update.
    [HarmonyPatch]
    static class Patch_GamepadMap
    {
        // Looked up in the game's namespace first, then without one.
        static Type MapType() =>
            AccessTools.TypeByName("Valheim.SettingsGui.GamepadMap") ??
            AccessTools.TypeByName("GamepadMap");

        // Each map entry holds a 'Label' and a 'Button' text.
        static TMP_Text MapLabel(object map, string field)
        {
            // Any step that is missing along the reflection path gives null rather than an error.
            FieldInfo entryField = AccessTools.Field(map.GetType(), field);
            object entry = entryField != null ? entryField.GetValue(map) : null;
            PropertyInfo prop = entry != null
                ? AccessTools.Property(entry.GetType(), "Label") : null;
            return prop == null ? null : prop.GetValue(entry, null) as TMP_Text;
        }

        /// <summary>
        /// Same lookup as MapLabel, but for the entry's Button text.
        /// </summary>
        static TMP_Text MapButton(object map, string field)
        {
            FieldInfo entryField = AccessTools.Field(map.GetType(), field);
            object entry = entryField != null ? entryField.GetValue(map) : null;
            PropertyInfo prop = entry != null
                ? AccessTools.Property(entry.GetType(), "Button") : null;
            return prop == null ? null : prop.GetValue(entry, null) as TMP_Text;
        }

        static MethodBase TargetMethod()
        {
            Type map = MapType();
            return map == null ? null : AccessTools.Method(map, "UpdateMap");
        }
        static bool Prepare() => TargetMethod() != null;

        // The map entries whose labels are logged and, for the radial, rewritten.
        static readonly string[] Fields = new string[]
            { "joyButton0", "joyButton1", "joyButton2", "joyButton3",
              "joyButton4", "joyButton5", "joyButton6", "joyButton7",
              "joyAxis9", "joyAxis10", "joyAxis9And10",
              "joyButton8", "joyButton9", "joyAxis1And2", "joyAxis4And5",
              "joyAxis6And7", "joyAxis6Left", "joyAxis6Right",
              "joyAxis6LeftRight", "joyAxis7Up", "joyAxis7Down" };

        static void Postfix(object __instance)
        {
            try
            {
                bool on = Pro.On && Plugin.RemapDodge.Value;
                TMP_Text bLabel = MapLabel(__instance, "joyButton1");
                TMP_Text rsLabel = MapLabel(__instance, "joyButton9");
                if (!loggedRs)
                {
                    loggedRs = true;
                    Plugin.Log.LogInfo("PRO layout map: shown (PRO " +
                        $"{(on ? "on" : "off")}), B read '{(bLabel != null ? bLabel.text : "-")}', right stick " +
                        $"click read '{(rsLabel != null ? rsLabel.text : "-")}'");
                }
                // Passing null releases a label that is held while PRO is off.
                ProLabel.Hold(bLabel, on ? "Dodge / Hold: Sneak" : null);
                // Sheathe is shown only when the entry already has text of its own.
                ProLabel.Hold(rsLabel, on && Remap.SheatheLayout() && rsLabel != null && !string.IsNullOrEmpty(rsLabel.text)
                    ? "Sheathe" : null);
                Radial(__instance, Pro.On && Plugin.FavEnabled.Value && Favorites.SecondaryAvailable());

                TMP_Text powerButton = MapButton(__instance, "joyAxis9And10");
                if (!loggedGp && powerButton != null)
                {
                    loggedGp = true;
                    Plugin.Log.LogInfo($"PRO layout map: Forsaken power button read '{powerButton.text}'");
                }
                // Null releases the held text when PRO or the LB + RB chord is off.
                ProLabel.Hold(powerButton, Pro.On && Plugin.PowerChord.Value ? Hints.Glyph("JoyLBumper") + " + " + Hints.Glyph("JoyRBumper") : null);
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"PRO layout map: {e.Message}"); }
        }
        /// <summary>
        /// Each log runs once per session.
        /// </summary>
        static bool loggedRs, loggedGp, loggedAll;

        static void Radial(object map, bool on)
        {
            // The builder exists only on the first run, so later runs do no logging work.
            System.Text.StringBuilder log = loggedAll ? null : new System.Text.StringBuilder();
            foreach (string field in Fields)
            {
                TMP_Text label = MapLabel(map, field);
                if (label == null) continue;
                // Fetched before any change, so labels held earlier can be released below.
                ProLabel held = label.GetComponent<ProLabel>();
                if (log != null) log.Append(" | " + field + ": " + label.text);

                // B and the right stick click are labelled in the postfix.
                if (field == "joyButton1" || field == "joyButton9") continue;

                string text = null;
                // Only the joyAxis9 entry gets the quick slots text.
                if (on && field == "joyAxis9")
                    text = "Hold: Quick slots";
                else if (on && label.text.IndexOf("adial", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The radial part is dropped; a blank stays when nothing is left.
                    System.Collections.Generic.List<string> kept =
                        new System.Collections.Generic.List<string>();
                    // The text is split on slashes and every part naming the radial is dropped:
                    // "Use / Radial" becomes "Use".
                    foreach (string part in label.text.Split('/'))
                        if (part.IndexOf("adial", StringComparison.OrdinalIgnoreCase) < 0 &&
                            part.Trim().Length > 0)
                            kept.Add(part.Trim());
                    // A single space rather than an empty string, so the label shows as blank.
                    text = kept.Count > 0 ? string.Join(" / ", kept.ToArray()) : " ";
                }

                // Only labels being rewritten or already held are touched, so other labels never
                // get a ProLabel.
                if (text != null || held != null) ProLabel.Hold(label, text);
            }
            if (log != null)
            {
                loggedAll = true;
                Plugin.Log.LogInfo($"Controller picture labels:{log}");
            }
        }
    }

    // Keeps a label's text against the game's own writes, in LateUpdate.
    class ProLabel : MonoBehaviour
    {
        /// <summary>
        /// The text to keep, or null once it is released; releasing does not restore the old text.
        /// </summary>
        TMP_Text label;
        string want;

        /// <summary>
        /// A holder is added only when there is text to hold; null on a label with no holder does
        /// nothing.
        /// </summary>
        public static void Hold(TMP_Text text, string want)
        {
            if (text == null) return;
            ProLabel holder = text.GetComponent<ProLabel>();
            if (holder == null)
            {
                if (want == null) return;
                holder = text.gameObject.AddComponent<ProLabel>();
                holder.label = text;
            }
            holder.want = want;
            if (want != null && text.text != want) text.text = want;
        }

        void LateUpdate()
        {
            // Runs after the game's Update writes each frame and puts the held text back.
            if (want != null && label != null && label.text != want) label.text = want;
        }
    }
}
