using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ControllerPro
{
    static class Pro
    {
        public const string Name = "PRO controller";

        /// <summary>
        /// The game's layout value PRO is built on; both the start switch and the menu write it.
        /// </summary>
        private const int Alt1 = 1;

        private static bool checkedAtStart;

        public static bool WasOnAtOpen;

        // True while the PRO layout is in use on top of Alternative 1.
        public static bool On => Plugin.Enabled.Value && Plugin.ProLayout.Value && ZInput.InputLayout == (InputLayout)Alt1;

        // Once at start: PRO is built on Alternative 1, so the game's layout
        // is switched to it when PRO was left on.
        public static void Update()
        {
            // Waits until ZInput exists, then runs only once, so a layout the player picks later
            // is never switched back.
            if (checkedAtStart || ZInput.instance == null) return;
            checkedAtStart = true;
            if (!Plugin.Enabled.Value || !Plugin.ProLayout.Value) return;
            if (ZInput.InputLayout != (InputLayout)Alt1)
            {
                ZInput.instance.ChangeInputLayout((InputLayout)Alt1);
                Plugin.Log.LogInfo($"{Name} layout: switched the game's layout to " +
                    "Alternative 1, which it is built on");
            }
        }

        // The game's controller settings menu.
        public static Type SettingsType() =>
            AccessTools.TypeByName("Valheim.SettingsGui.GamepadSettings");

        // Steps the menu through PRO and the game's three layouts, with PRO
        // first; PRO shows the game's Alternative 1 behind it.
        public static bool Step(object settings, int dir)
        {
            if (!Plugin.Enabled.Value || settings == null) return false;

            FieldInfo layoutField = AccessTools.Field(settings.GetType(), "m_currentControllerLayout");
            MethodInfo apply = AccessTools.Method(settings.GetType(), "OnLayoutChanged");
            if (layoutField == null || apply == null) return false;

            // Position in the four-step cycle, from the one shown: 0 is PRO, and 1 to 3 are the
            // game's layouts 0 to 2. For example, with PRO not shown and game layout 2, start is 3,
            // and a step of +1 gives (3 + 1 + 4) % 4 = 0, which is PRO.
            int start = On ? 0 : (int)(InputLayout)layoutField.GetValue(settings) + 1;
            // The +4 keeps the sum positive when stepping left from PRO: (0 - 1 + 4) % 4 = 3.
            int at = (start + dir + 4) % 4;
            Plugin.ProLayout.Value = at == 0;
            layoutField.SetValue(settings, (InputLayout)(at == 0 ? Alt1 : at - 1));
            apply.Invoke(settings, null);
            return true;
        }
    }

    [HarmonyPatch]
    static class Patch_SettingsLayoutRight
    {
        static MethodBase TargetMethod()
        {
            Type gps = Pro.SettingsType();
            return gps == null ? null : AccessTools.Method(gps, "OnControllerLayoutRight");
        }
        /// <summary>
        /// With the type or method absent, Harmony skips this patch instead of failing.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;
        static bool Prefix(object __instance)
        {
            // Returning false skips the game's own step; if Step did nothing, the game's step
            // runs.
            try { return !Pro.Step(__instance, 1); }
            catch (Exception e) { Plugin.Log.LogWarning($"PRO layout step: {e.Message}"); return true; }
        }
    }
    [HarmonyPatch]
    static class Patch_SettingsLayoutLeft
    {
        static MethodBase TargetMethod()
        {
            Type gps = Pro.SettingsType();
            return gps == null ? null : AccessTools.Method(gps, "OnControllerLayoutLeft");
        }
        static bool Prepare() => TargetMethod() != null;
        static bool Prefix(object __instance)
        {
            try { return !Pro.Step(__instance, -1); }
            catch (Exception e) { Plugin.Log.LogWarning($"PRO layout step: {e.Message}"); return true; }
        }
    }

    // The menu can be backed out without accepting; the PRO choice is then
    // put back as it was when the menu opened.
    [HarmonyPatch]
    static class Patch_SettingsInitialize
    {
        static MethodBase TargetMethod()
        {
            Type gps = Pro.SettingsType();
            return gps == null ? null : AccessTools.Method(gps, "Initialize");
        }
        static bool Prepare() => TargetMethod() != null;
        /// <summary>
        /// Recorded before the menu builds, so OnBack can restore it.
        /// </summary>
        static void Prefix() => Pro.WasOnAtOpen = Plugin.ProLayout.Value;
    }
    [HarmonyPatch]
    static class Patch_SettingsBack
    {
        static MethodBase TargetMethod()
        {
            Type gps = Pro.SettingsType();
            return gps == null ? null : AccessTools.Method(gps, "OnBack");
        }
        static bool Prepare() => TargetMethod() != null;
        static void Prefix()
        {
            if (Plugin.ProLayout.Value != Pro.WasOnAtOpen)
                Plugin.ProLayout.Value = Pro.WasOnAtOpen;
        }
    }

    [HarmonyPatch]
    static class Patch_SettingsLayoutName
    {
        static MethodBase TargetMethod()
        {
            Type gps = Pro.SettingsType();
            return gps == null ? null : AccessTools.Method(gps, "OnZInputLayoutChanged");
        }
        static bool Prepare() => TargetMethod() != null;
        static void Postfix(object __instance)
        {
            try
            {
                // With PRO off, the game's own layout name stays.
                if (!Pro.On) return;
                FieldInfo textField = AccessTools.Field(__instance.GetType(), "m_controllerLayoutText");
                TMP_Text label = textField != null ? textField.GetValue(__instance) as TMP_Text : null;
                if (label != null) label.text = Pro.Name;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"PRO layout name: {e.Message}"); }
        }
    }
}
