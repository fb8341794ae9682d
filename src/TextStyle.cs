/*
 * Styles TextMeshPro labels by kind and keeps their font sizes fixed in HUD units. Apply sets
 * colour, font and style, then attaches a ScreenSize component. ScreenSize re-derives fontSize in
 * every LateUpdate from the HUD holder's scale and the label's own scale. MeasureHeader reads the
 * game's Settings labels while that panel is open and stores the result in Plugin.HeaderSeen,
 * which Header and Group sizes then follow. BodySize does the same kind of fitting, but from a
 * pixel size given by HudPick.
 */
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace ControllerPro
{
    internal static class TextStyle
    {
        /// <summary>
        /// Sizes are in HUD units: ScreenSize multiplies them by HudScale to get screen pixels.
        /// </summary>
        public const float HeaderSize = 20.0f;
        public const float GroupSize = 16.0f;
        public const float HintSize = 16.0f;
        public const float HintSmallSize = 12.0f;
        public const float HintSmallAlpha = 0.6f;
        public const float HudNumberSize = 13.0f;

        public enum Kind { Header, Group, Body, Hint, HintSmall }

        /// <summary>
        /// Cached first key-hint label using the wanted font, found once and reused.
        /// </summary>
        private static TMP_Text hintLike;
        /// <summary>
        /// True once a measurement was taken during the current opening of the Settings panel, and
        /// reset when it closes.
        /// </summary>
        private static bool measuredNow;

        /// <summary>
        /// A null label is ignored. Header and Group pass an ofHeader factor so they track the
        /// measured Settings size, with Group at 0.8 of it. Hint kinds pass 0 and always use their
        /// fixed units. Reapplying is harmless because uppercasing is idempotent and OnScreen
        /// reuses the existing component.
        /// </summary>
        public static void Apply(TMP_Text x, Kind k)
        {
            if (x == null)
            {
                return;
            }

            switch (k)
            {
                case Kind.Header:
                    ModSettings.LabelStyle(x);
                    OnScreen(x, HeaderSize, 1.0f);
                    return;

                case Kind.Group:
                    ModSettings.LabelStyle(x);
                    x.color = ModSettings.Grey();
                    x.characterSpacing = 4.0f;
                    if (x.text != null)
                    {
                        x.text = x.text.ToUpperInvariant();
                    }
                    OnScreen(x, GroupSize, 0.8f);
                    return;

                case Kind.Body:
                    HudPick.BodyLook(x);
                    return;

                case Kind.Hint:
                    HintFont(x);
                    x.fontStyle = FontStyles.Bold;
                    x.color = Color.white;
                    OnScreen(x, HintSize);
                    return;

                case Kind.HintSmall:
                    HintFont(x);
                    x.fontStyle = FontStyles.Normal;
                    x.color = new Color(1.0f, 1.0f, 1.0f, HintSmallAlpha);
                    OnScreen(x, HintSmallSize);
                    return;
            }
        }

        /*
         * Hint text borrows the AveriaSans font and material of the game's own key hints.
         */
        private static void HintFont(TMP_Text x)
        {
            if (hintLike == null && KeyHints.instance != null)
            {
                // Passing true also searches inactive children, so hints hidden at the time are
                // still found. While nothing matches, every call searches again.
                foreach (TMP_Text found in KeyHints.instance.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (found.font != null && found.font.name.Contains("AveriaSans"))
                    {
                        hintLike = found;
                        break;
                    }
                }
            }
            // With no match the label keeps its current font instead of failing.
            if (hintLike == null)
            {
                return;
            }
            x.font = hintLike.font;
            x.fontSharedMaterial = hintLike.fontSharedMaterial;
        }

        public static float HudScale()
        {
            Hud h = Hud.instance;
            // Returns 0 when there is no Hud or root object. ScreenSize then falls back to raw
            // units.
            Transform holder = h != null && h.m_rootObject != null ? h.m_rootObject.transform.parent : null;
            return holder != null ? Mathf.Abs(holder.lossyScale.y) : 0f;
        }

        private static void OnScreen(TMP_Text x, float units)
        {
            OnScreen(x, units, 0f);
        }

        private static void OnScreen(TMP_Text x, float units, float ofHeader)
        {
            // Autosizing is turned off, or TMP would override the fontSize that ScreenSize writes.
            x.enableAutoSizing = false;
            ScreenSize s = x.GetComponent<ScreenSize>();
            if (s == null)
            {
                s = x.gameObject.AddComponent<ScreenSize>();
            }
            s.units = units;
            s.ofHeader = ofHeader;
            // Fit runs at once, so the size is right before the first LateUpdate.
            s.Fit();
        }

        /*
         * The game's own Settings labels are drawn in a yellow ink, preferably at size 14.
         * Read one on screen, re-express it in HUD units, and from then on Header matches
         * it on any resolution and any scale.
         */
        public static void MeasureHeader(GameObject settings)
        {
            if (settings == null || !settings.activeInHierarchy)
            {
                measuredNow = false;
                return;
            }
            if (measuredNow)
            {
                return;
            }
            float px = 0f;
            string seen = "";
            foreach (TMP_Text t in settings.GetComponentsInChildren<TMP_Text>(false))
            {
                Color c = t.color;
                // Keeps only non-empty labels in a yellow band: red above 0.8, green between 0.45
                // and 0.85, blue below 0.35.
                if (c.r <= 0.8f || c.g <= 0.45f || c.g >= 0.85f || c.b >= 0.35f || string.IsNullOrEmpty(t.text))
                {
                    continue;
                }
                if (t.GetComponentInParent<TMP_Dropdown>() != null)
                {
                    continue;
                }
                float onScreen = t.fontSize * Mathf.Abs(t.transform.lossyScale.y);
                if (onScreen < 4.0f)
                {
                    continue;
                }
                // The first candidate is taken provisionally. A label at size 14 (within 0.5)
                // replaces it and ends the search.
                if (px == 0f || Mathf.Abs(t.fontSize - 14.0f) < 0.5f)
                {
                    px = onScreen;
                    seen = t.text;

                    if (Mathf.Abs(t.fontSize - 14.0f) < 0.5f)
                    {
                        break;
                    }
                }
            }
            // If nothing qualified, measuredNow stays false, so the next call tries again.
            if (px <= 0f)
            {
                return;
            }
            measuredNow = true;

            float scale = HudScale();
            // No usable HUD scale yet, so the flag is cleared to retry. For example, 21 px at
            // scale 0.75 gives 28 units.
            if (scale <= 0.0001f)
            {
                measuredNow = false;
                return;
            }
            float seenUnits = px / scale;
            // Writing only on a change above 0.05 avoids rewriting the setting and logging on
            // every opening.
            if (Mathf.Abs(Plugin.HeaderSeen.Value - seenUnits) > 0.05f)
            {
                Plugin.HeaderSeen.Value = seenUnits;
                Plugin.Log.LogInfo("Text styles: the game's Settings labels are " + px.ToString("0.0")
                    + " px on screen ('" + seen + "'), " + seenUnits.ToString("0.00") + " HUD units; Header drawn at that size");
            }
        }
    }

    /*
     * Keeps Body text at the screen pixel size HudPick asks for, whatever the scale.
     */
    internal class BodySize : MonoBehaviour
    {
        private TMP_Text t;

        public void Fit()
        {
            if (t == null)
            {
                t = GetComponent<TMP_Text>();
            }
            if (t == null)
            {
                return;
            }
            float px = HudPick.BodyPx();
            float scale = Mathf.Abs(transform.lossyScale.y);
            if (px <= 0.5f || scale < 0.0001f)
            {
                return;
            }
            // For example, a BodyPx of 12 at lossy scale 0.5 gives fontSize 24, clamped to 6..60.
            float want = Mathf.Clamp(px / scale, 6.0f, 60.0f);
            // Assigning only on a real change avoids marking the text dirty every frame.
            if (Mathf.Abs(t.fontSize - want) > 0.01f)
            {
                t.enableAutoSizing = false;
                t.fontSize = want;
            }
        }

        private void OnEnable()
        {
            Fit();
        }

        private void LateUpdate()
        {
            Fit();
        }
    }

    internal class ScreenSize : MonoBehaviour
    {
        public float units;
        public float ofHeader;
        private TMP_Text t;

        public void Fit()
        {
            if (t == null)
            {
                t = GetComponent<TMP_Text>();
            }
            if (t == null)
            {
                return;
            }

            float scale = TextStyle.HudScale();
            float cur = Mathf.Abs(transform.lossyScale.y);
            // With HUD scale 0.5, units 16 gives draw 8 px. With HeaderSeen 18 and ofHeader 0.8,
            // draw is 7.2 px instead.
            float draw = ofHeader > 0f && Plugin.HeaderSeen.Value > 0f
                ? Plugin.HeaderSeen.Value * ofHeader * scale
                : units * scale;
            // Dividing by the label's own scale turns pixels into local fontSize: 8 px at lossy
            // scale 0.25 gives 32. If either value is zero, the raw units are used.
            float want = cur > 0.0001f && draw > 0f ? draw / cur : units;

            if (Mathf.Abs(t.fontSize - want) > 0.01f)
            {
                t.fontSize = want;
            }
        }

        private void OnEnable()
        {
            Fit();
        }

        private void LateUpdate()
        {
            Fit();
        }
    }

}
