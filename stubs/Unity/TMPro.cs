// Stand-in for TextMesh Pro: text components with a plain size estimate (a character is
// 0.5 x fontSize wide, a sprite tag fontSize wide, a line 1.2 x fontSize high; rich-text tags
// are not drawn). Nothing is drawn; no wrapping.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
        Converted = 65535
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16,
        SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }


    public class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (font == null)
                {
                    font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    font.name = "LiberationSans SDF";
                    font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                }
                return font;
            }
        }
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public Vector3 bottomLeft, topRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tag = new Regex("<[^<>]*>");
        static readonly Regex SpriteTag = new Regex(@"^<sprite[\s=]", RegexOptions.IgnoreCase);

        [SerializeField] string m_text = "";
        public TMP_FontAsset font = TMP_Settings.defaultFontAsset;
        public Material fontSharedMaterial = TMP_Settings.defaultFontAsset.material;
        public float fontSize = 36, characterSpacing;
        public bool enableWordWrapping = true, enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public Vector4 margin;
        [NonSerialized] TMP_TextInfo info;
        [NonSerialized] string infoKey;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string t) => text = t;
        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>
        /// The estimate ignores fontStyle and enableAutoSizing, both of which TextMesh Pro applies
        /// when it lays text out, for example upper-casing letters or shrinking the size.
        /// </summary>
        public Vector2 GetPreferredValues() => Measure(m_text);
        public Vector2 GetPreferredValues(string t) => Measure(t);
        /// <summary>
        /// Only drops the cached textInfo key so the next read recomputes it; both arguments are
        /// ignored.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => infoKey = null;

        // Width of each line's visible characters, in the text's local units.
        List<float> Lines(string t, List<(char ch, float w, bool visible)> chars)
        {
            var lines = new List<float> { 0 };
            string s = t ?? "";
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<')
                {
                    Match m = Tag.Match(s, i);
                    if (m.Success && m.Index == i)
                    {
                        if (SpriteTag.IsMatch(m.Value)) Add(chars, lines, '\ue000', fontSize, true);
                        i += m.Length;
                        continue;
                    }
                }
                char c = s[i++];
                if (c == '\n') { chars?.Add((c, 0, false)); lines.Add(0); continue; }
                Add(chars, lines, c, 0.5f * fontSize + characterSpacing * fontSize / 100f, !char.IsWhiteSpace(c));
            }
            return lines;
        }
        static void Add(List<(char, float, bool)> chars, List<float> lines, char c, float w, bool visible)
        {
            chars?.Add((c, w, visible));
            lines[lines.Count - 1] += w;
        }

        Vector2 Measure(string t)
        {
            if (string.IsNullOrEmpty(t)) return Vector2.zero;
            List<float> lines = Lines(t, null);
            float w = 0;
            foreach (float l in lines) w = Math.Max(w, l);
            return new Vector2(w + margin.x + margin.z, lines.Count * 1.2f * fontSize + margin.y + margin.w);
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                Rect r = rectTransform.rect;
                string key = $"{m_text}|{fontSize}|{characterSpacing}|{alignment}|{r}|{margin}";
                if (info != null && key == infoKey) return info;
                infoKey = key;
                info = info ?? new TMP_TextInfo();
                var chars = new List<(char ch, float w, bool visible)>();
                List<float> lines = Lines(m_text, chars);
                float lh = 1.2f * fontSize;
                int a = (int)alignment;
                float top = (a & 256) != 0 ? r.yMax - margin.y
                    : (a & (1024 | 2048)) != 0 ? r.yMin + margin.w + lines.Count * lh
                    : r.center.y + lines.Count * lh / 2;
                if (info.characterInfo.Length < chars.Count) info.characterInfo = new TMP_CharacterInfo[Math.Max(chars.Count, info.characterInfo.Length * 2)];
                int line = 0;
                float x = LineStart(r, lines[0], a);
                for (int i = 0; i < chars.Count; i++)
                {
                    var (ch, w, visible) = chars[i];
                    float yTop = top - line * lh, yBottom = yTop - lh;
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        isVisible = visible, bottomLeft = new Vector3(x, yBottom), topRight = new Vector3(x + w, yTop)
                    };
                    x += w;
                    if (ch == '\n') { line++; x = LineStart(r, lines[line], a); }
                }
                info.characterCount = chars.Count;
                return info;
            }
        }

        float LineStart(Rect r, float w, int a)
        {
            if ((a & 2) != 0) return r.center.x + (margin.x - margin.z) / 2 - w / 2;
            if ((a & 4) != 0) return r.xMax - margin.z - w;
            return r.xMin + margin.x;
        }

        // The box around the visible characters, in local units.
        public Bounds textBounds
        {
            get
            {
                TMP_TextInfo ti = textInfo;
                bool any = false;
                Bounds b = default;
                for (int i = 0; i < ti.characterCount; i++)
                {
                    TMP_CharacterInfo c = ti.characterInfo[i];
                    if (!c.isVisible) continue;
                    if (!any) { b = new Bounds(c.bottomLeft, Vector3.zero); any = true; }
                    b.Encapsulate(c.bottomLeft);
                    b.Encapsulate(c.topRight);
                }
                return b;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
    }

    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// A plain field in this stub; TMP_InputField's text property also moves the caret and
        /// fires onValueChanged.
        /// </summary>
        public string text = "";
        /// <summary>
        /// Always false in this stub; TMP_InputField reports true while the field has keyboard
        /// focus.
        /// </summary>
        public bool isFocused => false;
    }
}
