using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    // Two jobs:
    //   - the small uGUI toolkit every file builds with (New, Place, Img, Text, the white
    //     sprites and the game's button glyphs);
    //   - the button guide under the inventory: Core fills it each frame with Show, Hide, Cell,
    //     Extra and SetY, and Plugin.LateUpdate lays it out with Arrange.
    internal static class Hints
    {
        // ---------- Toolkit ----------

        // A new UI object with exactly this name, in the parent's units and on its layer.
        public static GameObject New(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            return go;
        }

        // The last argument is sizeDelta, so stretched anchors take it as a margin. Safe to call
        // again on the same object.
        public static RectTransform Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
                                          Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = anchoredPosition;
            rt.sizeDelta = sizeDelta;
            return rt;
        }

        // A null sprite draws a plain rectangle in the colour.
        public static Image Img(GameObject go, Sprite sprite, Color color)
        {
            Image img = go.GetComponent<Image>();
            if (img == null) img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        // Only the font is taken from the template; callers copy material and style themselves.
        // Word wrap starts off.
        public static TMP_Text Text(GameObject go, TMP_Text like, float size, Color color, TextAlignmentOptions align)
        {
            TMP_Text t = go.AddComponent<TextMeshProUGUI>();
            t.font = like != null && like.font != null ? like.font : TMP_Settings.defaultFontAsset;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            return t;
        }

        private static Sprite ring, disc, plate, solid;

        // White, so Image.color tints them. Ring and Disc are anti-aliased on a 64 px square.
        public static Sprite Ring()
        {
            if (ring == null) ring = Make(64, 0f, (x, y) => { float d = Dist(x, y, 32f); return Mathf.Clamp01(31.5f - d) * Mathf.Clamp01(d - 25.5f); });
            return ring;
        }

        public static Sprite Disc()
        {
            if (disc == null) disc = Make(64, 0f, (x, y) => Mathf.Clamp01(31.5f - Dist(x, y, 32f)));
            return disc;
        }

        // A square with corners rounded by 4 px of 32, sliced 6 px in.
        public static Sprite Plate()
        {
            if (plate == null) plate = Make(32, 6f, (x, y) =>
            {
                float dx = Mathf.Max(0f, Mathf.Abs(x - 16f) - 12f), dy = Mathf.Max(0f, Mathf.Abs(y - 16f) - 12f);
                return Mathf.Clamp01(4.5f - Mathf.Sqrt(dx * dx + dy * dy));
            });
            return plate;
        }

        // Fully opaque, for Filled bars and the rotated diamond pips.
        public static Sprite Solid()
        {
            if (solid == null) solid = Make(4, 0f, (x, y) => 1f);
            return solid;
        }

        // The buffs' frame: a 16 px outline two pixels wide, for sliced drawing.
        public static Sprite Box() => Buffs.DemoFrame();

        private static float Dist(float x, float y, float c)
        {
            return Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
        }

        // alpha is asked at each pixel's centre, in pixels from the bottom-left corner.
        private static Sprite Make(int n, float border, Func<float, float, float> alpha)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x + 0.5f, y + 0.5f)) * 255f));
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f, 0u,
                                 SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        // Glyph texts by button name, for the layout they were read in.
        private static readonly Dictionary<string, string> glyphs = new Dictionary<string, string>();
        private static InputLayout glyphLayout;

        // The game's own glyph text for the gamepad key bound to a ZInput button name, or the
        // name itself while nothing is bound. A layout change reads them all again.
        public static string Glyph(string button)
        {
            if (ZInput.instance == null) return button;
            if (ZInput.InputLayout != glyphLayout) { glyphs.Clear(); glyphLayout = ZInput.InputLayout; }
            string s;
            if (glyphs.TryGetValue(button, out s)) return s;
            s = ZInput.instance.GetBoundKeyString(button, true);
            // Not kept when empty or unlocalized, so a binding or language loaded later is seen.
            if (string.IsNullOrEmpty(s)) return button;
            if (Localization.instance == null) return s;
            s = Localization.instance.Localize(s);
            glyphs[button] = s;
            return s;
        }

        // The whole D-pad as the four direction glyphs side by side.
        public static string DpadGlyph()
        {
            return Glyph("JoyDPadUp") + Glyph("JoyDPadDown") + Glyph("JoyDPadLeft") + Glyph("JoyDPadRight");
        }

        // ---------- The button guide ----------

        // One button of the guide: a glyph, a hold ring round it, the tap label and, below it,
        // the hold label. Empty when neither label is set.
        private class Part
        {
            public bool used, enabled, hold;
            public string button, label, holdLabel;
            public float progress;

            public GameObject go, ring;
            public TMP_Text glyph, tap, held;
            public Image fill;
            public float width;
        }

        // 0 A, 1 X, 2 Y, 3 B, 5 RT, 6 LS click; 7 is the modifier from Extra. 4 stays empty.
        private static readonly string[] Buttons = { "JoyButtonA", "JoyButtonX", "JoyButtonY", "JoyButtonB", null, "JoyRTrigger", "JoyLStick", null };
        // Left to right: the modifier, the face buttons, RT, LS, then B.
        private static readonly int[] Order = { 7, 0, 1, 2, 5, 6, 3 };
        private const int ExtraAt = 7;
        private const float CellGap = 24f;
        private const float LabelGap = 6f;
        private const float SideInset = 16f;
        private const float Dimmed = 0.3f;

        private static readonly Part[] parts = new Part[8];
        private static InventoryGui owner;
        private static bool wanted, containerOpen;
        private static int shownFrame = -1;
        private static bool yOn;
        private static float yProgress;
        private static int yFrame = -1;

        private static GameObject root;
        private static RectTransform back, art;
        private static readonly Vector3[] corners = new Vector3[4];

        // Wanted this frame: a fresh set of cells follows.
        public static void Show(InventoryGui gui, bool containerOpen)
        {
            owner = gui;
            wanted = true;
            Hints.containerOpen = containerOpen;
            shownFrame = Time.frameCount;
            for (int i = 0; i < parts.Length; i++) if (parts[i] != null) parts[i].used = false;
            Core.StripShowing = Plugin.ShowHints.Value;
        }

        // Called every frame while the bag is shut, so it only clears flags.
        public static void Hide()
        {
            wanted = false;
            Core.StripShowing = false;
        }

        // enabled dims the tap part; hold marks a hold, drawn as the ring filled to progress.
        public static void Cell(int index, bool enabled, string label = null, string holdLabel = null,
                                bool hold = false, float progress = 0f)
        {
            Set(index, Buttons[index], enabled, label, holdLabel, hold, progress);
        }

        // The modifier cell, named by a short token: "LT" or "LS".
        public static void Extra(string token, bool on = false, string label = null)
        {
            string button = "Joy" + token.Substring(0, 1) + (token.EndsWith("T") ? "Trigger" : "Stick");
            Set(ExtraAt, button, on, label, null, false, 0f);
        }

        // Y's chest job, called before Show: tap stacks, a full hold takes all.
        public static void SetY(bool on, float progress)
        {
            yOn = on;
            yProgress = progress;
            yFrame = Time.frameCount;
        }

        private static void Set(int index, string button, bool enabled, string label, string holdLabel, bool hold, float progress)
        {
            Part p = parts[index];
            if (p == null) parts[index] = p = new Part();
            p.used = true;
            p.button = button;
            p.enabled = enabled;
            p.label = label;
            p.holdLabel = holdLabel;
            p.hold = hold;
            p.progress = progress;
        }

        public static void Arrange()
        {
            InventoryGui gui = owner;
            bool on = wanted && Plugin.ShowHints.Value && !ModSettings.Open
                      && gui != null && gui.m_player != null && InventoryGui.IsVisible();
            if (!on)
            {
                if (root != null && root.activeSelf) root.SetActive(false);
                return;
            }
            if (root == null || root.transform.parent != gui.m_player) Build(gui);
            if (!root.activeSelf) root.SetActive(true);

            // Y's chest job stands in for cell 2 on the frames SetY asked for it.
            if (yOn && containerOpen && yFrame == shownFrame)
                Set(2, Buttons[2], true, "Stack", "Hold · Take all", true, yProgress);

            float scale = Mathf.Max(0.1f, Plugin.HintScale.Value);
            float glyphSize = Plugin.GlyphSize.Value;
            float ringSize = glyphSize + 12f;
            float rowH = Mathf.Max(ringSize + 4f, TextStyle.HintSize + TextStyle.HintSmallSize + 2f);

            // Pinned under the panel's art by the gap, at least as wide as the panel and at most
            // ExtraWidth wider, in the strip's own units.
            art.GetWorldCorners(corners);
            float unit = Mathf.Max(0.0001f, Mathf.Abs(gui.m_player.lossyScale.y));
            float panelW = (corners[3].x - corners[0].x) / unit;
            float most = (panelW + Plugin.StripExtraWidth.Value) / scale;
            Vector3 at = corners[0] - new Vector3(0f, Plugin.HintOffsetY.Value * unit, 0f);
            RectTransform rt = (RectTransform)root.transform;
            if ((rt.position - at).sqrMagnitude > 0.01f) rt.position = at;
            if (Mathf.Abs(rt.localScale.x - scale) > 0.0001f) rt.localScale = new Vector3(scale, scale, 1f);

            // Cells flow from the left, each as wide as its glyph and longer label. The gaps
            // between them shrink, down to a quarter, before the strip runs past its widest.
            float cells = 0f;
            int count = 0;
            foreach (int i in Order)
            {
                Part p = parts[i];
                if (p == null || p.go == null) continue;
                bool shown = p.used && (!string.IsNullOrEmpty(p.label) || !string.IsNullOrEmpty(p.holdLabel));
                if (p.go.activeSelf != shown) p.go.SetActive(shown);
                if (!shown) continue;
                Fill(p, glyphSize, ringSize, rowH);
                cells += p.width;
                count++;
            }
            float gap = count > 1 ? Mathf.Clamp((most - 2f * SideInset - cells) / (count - 1), CellGap * 0.25f, CellGap) : 0f;
            float x = SideInset;
            foreach (int i in Order)
            {
                Part p = parts[i];
                if (p == null || p.go == null || !p.go.activeSelf) continue;
                Move((RectTransform)p.go.transform, new Vector2(x, 0f), new Vector2(p.width, rowH));
                x += p.width + gap;
            }
            float width = Mathf.Max(panelW / scale, Mathf.Min(x - gap + SideInset, most));
            Move(rt, rt.anchoredPosition, new Vector2(width, rowH));
            if (back != null)
            {
                Vector2 pad = new Vector2(0f, 2f * Plugin.HintPadding.Value);
                if (back.sizeDelta != pad) back.sizeDelta = pad;
            }
        }

        private static void Move(RectTransform rt, Vector2 pos, Vector2 size)
        {
            if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
            if (rt.sizeDelta != size) rt.sizeDelta = size;
        }

        // Texts, alphas, ring and measured width of one cell; writes only what changed.
        private static void Fill(Part p, float glyphSize, float ringSize, float rowH)
        {
            string glyph = Glyph(p.button);
            bool measure = false;
            if (p.glyph.text != glyph) p.glyph.text = glyph;
            if (Mathf.Abs(p.glyph.fontSize - glyphSize) > 0.01f) p.glyph.fontSize = glyphSize;
            string tap = p.label ?? "", held = p.holdLabel ?? "";
            if (p.tap.text != tap) { p.tap.text = tap; p.tap.gameObject.SetActive(tap.Length > 0); measure = true; }
            if (p.held.text != held) { p.held.text = held; p.held.gameObject.SetActive(held.Length > 0); measure = true; }
            if (measure || p.width <= 0f)
            {
                float w = Mathf.Max(tap.Length > 0 ? p.tap.GetPreferredValues(tap).x : 0f,
                                    held.Length > 0 ? p.held.GetPreferredValues(held).x : 0f);
                p.width = ringSize + LabelGap + Mathf.Ceil(w);
            }
            // One label sits on the middle line; two stack, tap above hold.
            bool both = tap.Length > 0 && held.Length > 0;
            float labelX = ringSize + LabelGap;
            Move(p.tap.rectTransform, new Vector2(labelX, both ? TextStyle.HintSmallSize * 0.5f : 0f), new Vector2(p.width - labelX, TextStyle.HintSize + 4f));
            Move(p.held.rectTransform, new Vector2(labelX, tap.Length > 0 ? -TextStyle.HintSize * 0.5f : 0f), new Vector2(p.width - labelX, TextStyle.HintSmallSize + 4f));
            Move((RectTransform)p.ring.transform, new Vector2(ringSize * 0.5f, 0f), new Vector2(ringSize, ringSize));
            Move(p.glyph.rectTransform, new Vector2(ringSize * 0.5f, 0f), new Vector2(ringSize * 2f, rowH));

            // Disabled parts at 30 %. The glyph stays bright while either part is available.
            Alpha(p.tap, p.enabled ? 1f : Dimmed);
            Alpha(p.held, TextStyle.HintSmallAlpha * (p.hold ? 1f : Dimmed));
            Alpha(p.glyph, p.enabled || p.hold ? 1f : Dimmed);
            if (p.ring.activeSelf != p.hold) p.ring.SetActive(p.hold);
            float fill = Mathf.Clamp01(p.progress);
            if (p.hold && Mathf.Abs(p.fill.fillAmount - fill) > 0.001f) p.fill.fillAmount = fill;
        }

        private static void Alpha(TMP_Text t, float a)
        {
            if (Mathf.Abs(t.alpha - a) > 0.002f) t.alpha = a;
        }

        // Built once under the player's panel, whose art (or else the panel) it is pinned under;
        // the background settings are read only here.
        private static void Build(InventoryGui gui)
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            Transform bkg = gui.m_player.Find("Bkg");
            if (bkg == null) bkg = gui.m_player.Find("bkg");
            art = bkg as RectTransform ?? gui.m_player;
            Vector2 mid = new Vector2(0.5f, 0.5f), left = new Vector2(0f, 0.5f), topLeft = new Vector2(0f, 1f);
            root = New("ControllerPro_ButtonGuide", gui.m_player);
            Place(root, mid, mid, topLeft, Vector2.zero, new Vector2(100f, 30f));
            back = null;
            if (Plugin.StripBackground.Value)
            {
                Image src = bkg != null ? bkg.GetComponent<Image>() : null;
                Image bg;
                if (Plugin.GamePanelStyle.Value && src != null && src.sprite != null)
                {
                    bg = Img(New("back", root.transform), src.sprite, src.color);
                    bg.type = src.type;
                    bg.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                }
                else bg = Img(New("back", root.transform), null, new Color(0f, 0f, 0f, 0.6f));
                back = Place(bg.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            }

            TMP_Text like = HintLike(gui);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i == 4) continue;
                Part p = parts[i];
                if (p == null) parts[i] = p = new Part();
                p.go = New("cell" + i, root.transform);
                Place(p.go, left, left, left, Vector2.zero, Vector2.zero);
                p.width = 0f;
                p.ring = New("ring", p.go.transform);
                Place(p.ring, left, left, mid, Vector2.zero, Vector2.zero);
                Image shade = Img(New("holdShade", p.ring.transform), Ring(), new Color(0f, 0f, 0f, 0.7f));
                Place(shade.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, new Vector2(4f, 4f));
                Image track = Img(New("holdTrack", p.ring.transform), Ring(), new Color(1f, 1f, 1f, 0.25f));
                Place(track.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
                p.fill = Img(New("holdFill", p.ring.transform), Ring(), Color.white);
                Place(p.fill.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
                p.fill.type = Image.Type.Filled;
                p.fill.fillMethod = Image.FillMethod.Radial360;
                p.fill.fillOrigin = (int)Image.Origin360.Top;
                p.fill.fillClockwise = true;
                p.fill.fillAmount = 0f;
                p.ring.SetActive(false);

                p.glyph = Label(New("glyph", p.go.transform), like, Plugin.GlyphSize.Value, FontStyles.Normal, Color.white, TextAlignmentOptions.Center);
                Place(p.glyph.gameObject, left, left, mid, Vector2.zero, Vector2.zero);
                p.tap = Label(New("label", p.go.transform), like, TextStyle.HintSize, FontStyles.Bold, Color.white, TextAlignmentOptions.MidlineLeft);
                Place(p.tap.gameObject, left, left, left, Vector2.zero, Vector2.zero);
                p.held = Label(New("hold", p.go.transform), like, TextStyle.HintSmallSize, FontStyles.Normal,
                               new Color(1f, 1f, 1f, TextStyle.HintSmallAlpha), TextAlignmentOptions.MidlineLeft);
                Place(p.held.gameObject, left, left, left, Vector2.zero, Vector2.zero);
                // Label objects show only with text.
                p.tap.text = p.held.text = "";
                p.tap.gameObject.SetActive(false);
                p.held.gameObject.SetActive(false);
                p.go.SetActive(false);
            }
        }

        private static TMP_Text Label(GameObject go, TMP_Text like, float size, FontStyles style, Color color, TextAlignmentOptions align)
        {
            TMP_Text t = Text(go, like, size, color, align);
            if (like != null) t.fontSharedMaterial = like.fontSharedMaterial;
            t.fontStyle = style;
            return t;
        }

        // The game's own key hints in AveriaSans, else the bag's weight label.
        private static TMP_Text HintLike(InventoryGui gui)
        {
            if (KeyHints.instance != null)
                foreach (TMP_Text t in KeyHints.instance.GetComponentsInChildren<TMP_Text>(true))
                    if (t.font != null && t.font.name.Contains("AveriaSans")) return t;
            return gui.m_weight;
        }
    }
}
