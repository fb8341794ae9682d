using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ControllerPro
{
    // While a menu is open and hide HUD is on, fade out the vitals bars, the
    // status icons, the crosshairs, the hover name and the small minimap. Only
    // the canvas alpha changes. Gamepad only.
    //
    // The vitals fade only while a container is open as well; everything else
    // fades as soon as hiding is on. When they come back, pieces with an
    // animator are reset so the game's animation picks them up again.
    internal static class HudBehind
    {
        /// <summary>
        /// The Hud the piece list was built for. A different Hud instance rebuilds the list.
        /// </summary>
        private static Hud builtFor;
        /// <summary>
        /// Set while the vitals are added, so every piece added meanwhile is marked vital.
        /// </summary>
        private static bool addVital;

        public static void Tick()
        {
            if (InventoryGui.instance == null) return;

            bool on = Plugin.BagCovers && Plugin.Enabled.Value && ZInput.IsGamepadActive();
            HudFade(on && Plugin.HideHud.Value);
        }

        private class Faded
        {
            public GameObject go;
            public CanvasGroup group;
            public bool held;
            public bool vital;
            /// <summary>
            /// Alpha the piece had when its fade began. It is restored when the fade ends, unless
            /// the piece has an animator.
            /// </summary>
            public float was = 1f;
        }

        private static readonly List<Faded> pieces = new List<Faded>();
        private static float shown = 1f;
        private static float shownVital = 1f;

        private static void Add(GameObject go)
        {
            if (go == null) return;
            for (int i = 0; i < pieces.Count; i++)
                if (pieces[i].go == go) return;
            Faded f = new Faded();
            f.go = go;
            f.vital = addVital;
            f.group = go.GetComponent<CanvasGroup>();
            if (f.group == null)
            {
                // Only added if the game did not already have one there.
                f.group = go.AddComponent<CanvasGroup>();
                f.group.blocksRaycasts = true;
                f.group.interactable = true;
            }
            pieces.Add(f);
        }

        private static void Add(Component c)
        {
            if (c != null) Add(c.gameObject);
        }

        private static void AddField(Hud hud, string field)
        {
            FieldInfo fi = AccessTools.Field(typeof(Hud), field);
            // A field the Hud type does not have reads as null and adds nothing.
            object o = fi != null ? fi.GetValue(hud) : null;
            Component c = o as Component;
            GameObject go = o as GameObject;
            if (c != null) Add(c.gameObject);
            else if (go != null) Add(go);
        }

        private static void HudFade(bool hide)
        {
            Hud hud = Hud.instance;
            if (hud == null) return;

            // A new Hud means the old pieces may be destroyed, so the list is rebuilt.
            if (builtFor != hud)
            {
                builtFor = hud;
                pieces.Clear();
                addVital = true;
                if (hud.m_healthPanel != null) Add(hud.m_healthPanel);
                else Add(hud.m_healthBarRoot);
                Add(hud.m_foodBarRoot);
                Add(hud.m_gpRoot);
                Add(hud.m_staminaBar2Root);
                Add(hud.m_eitrBarRoot);
                Add(hud.m_adrenalineBarRoot);
                addVital = false;
                Add(hud.m_statusEffectListRoot);
                AddField(hud, "m_crosshair");
                AddField(hud, "m_crosshairBow");
                AddField(hud, "m_hoverName");
                if (Minimap.instance != null) Add(Minimap.instance.m_smallRoot);
            }

            // A full fade takes 0.12 s of unscaled time, so it also runs while the game is paused.
            // At 60 fps the step is about 0.139, so a fade back in takes 8 frames.
            float step = Time.unscaledDeltaTime / 0.12f;
            bool container = InventoryGui.instance != null
                             && InventoryGui.instance.IsContainerOpen();
            // Hiding drops to 0 at once. Only showing again is eased.
            shown = hide ? 0f : Mathf.MoveTowards(shown, 1f, step);
            shownVital = hide && container ? 0f
                                           : Mathf.MoveTowards(shownVital, 1f, step);

            for (int i = 0; i < pieces.Count; i++)
            {
                Faded f = pieces[i];
                // Pieces whose object was destroyed are skipped.
                if (f.go == null || f.group == null) continue;

                // Vitals fades this piece on its own, so the HUD fade must not
                // keep grabbing it back.
                if (Vitals.HidesNow(f.go)) { f.held = false; continue; }

                // The small minimap, while MapPlace is hiding it.
                if (MapPlace.Hidden && Minimap.instance != null
                    && f.go == Minimap.instance.m_smallRoot)
                { f.held = false; continue; }

                // Status effects. Buffs fades this piece on its own.
                if (Buffs.Hiding && hud.m_statusEffectListRoot != null
                    && f.go == hud.m_statusEffectListRoot.gameObject)
                { f.held = false; continue; }

                float v = f.vital ? shownVital : shown;
                if (v >= 1f)
                {
                    if (f.held)
                    {
                        // Pieces with an animator go back to full alpha and get
                        // their animator reset; the rest get their old alpha.
                        Animator an = f.group.GetComponent<Animator>();
                        if (an != null && an.isActiveAndEnabled)
                        {
                            f.group.alpha = 1f;
                            an.Rebind();
                            an.Update(0f);
                        }
                        else f.group.alpha = f.was;
                        f.held = false;
                    }
                    continue;
                }

                // The start alpha is captured only once per fade, so the multiply below never
                // compounds from frame to frame.
                if (!f.held)
                {
                    f.was = f.group.alpha;
                    f.held = true;
                }
                // For example, was 0.8 and v 0.5 give an alpha of 0.4.
                f.group.alpha = f.was * v;
            }
        }
    }
}
