using HarmonyLib;

namespace ControllerPro
{
    // Tell Vitals whenever the stamina bar runs its empty flash.
    [HarmonyPatch(typeof(Hud), "StaminaBarEmptyFlash")]
    static class Patch_StaminaFlash
    {
        /// <summary>
        /// Runs after the game's flash; index 0 stands for stamina.
        /// </summary>
        static void Postfix() { Vitals.Flash(0); }
    }

    // The same for the eitr bar.
    [HarmonyPatch(typeof(Hud), "EitrBarEmptyFlash")]
    static class Patch_EitrFlash
    {
        /// <summary>
        /// Index 1 stands for eitr.
        /// </summary>
        static void Postfix() { Vitals.Flash(1); }
    }

}
