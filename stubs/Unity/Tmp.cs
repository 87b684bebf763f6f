// Stand-in for TextMesh Pro (TMPro): TextMeshProUGUI with a real, plain text layout (fixed glyph metrics, the <size>
// and <alpha> tags, lines on '\n') that fills textInfo, plus the font, settings, gradient and enum types used.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512,
    }

    public enum FontWeight
    {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Regular = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        Heavy = 800,
        Black = 900,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked,
    }

    public struct VertexGradient : IEquatable<VertexGradient>
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color color)
        {
            topLeft = topRight = bottomLeft = bottomRight = color;
        }

        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0;
            topRight = color1;
            bottomLeft = color2;
            bottomRight = color3;
        }

        public bool Equals(VertexGradient o)
            => topLeft.Equals(o.topLeft) && topRight.Equals(o.topRight) && bottomLeft.Equals(o.bottomLeft) && bottomRight.Equals(o.bottomRight);

        public override bool Equals(object o) => o is VertexGradient g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(topLeft, topRight, bottomLeft, bottomRight);
    }

    public class TMP_ColorGradient : ScriptableObject
    {
        public Color topLeft = Color.white;
        public Color topRight = Color.white;
        public Color bottomLeft = Color.white;
        public Color bottomRight = Color.white;
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
        public Texture2D atlasTexture { get; set; }
    }

    public class TMP_Settings : ScriptableObject
    {
        // Set by reflection (the plug-in does so), as in the real asset's serialized field.
#pragma warning disable CS0649
        private bool m_warningsDisabled;
#pragma warning restore CS0649

        /// <summary>Read from the settings asset loadable as "TMP Settings".</summary>
        public static bool warningsDisabled
        {
            get
            {
                TMP_Settings settings = Resources.Load<TMP_Settings>("TMP Settings");
                return settings != null && settings.m_warningsDisabled;
            }
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_OutlineColor => Shader.PropertyToID("_OutlineColor");
        public static int ID_UnderlayColor => Shader.PropertyToID("_UnderlayColor");
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public float baseLine;
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public Color32 color;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];

        internal void Clear()
        {
            characterCount = 0;
            lineCount = 0;
        }
    }

    public abstract class TMP_Text : Graphic
    {
        // The plain metric every glyph of every font gets here, in units of the point size.
        internal const float Advance = 0.55f;
        internal const float Ascent = 0.8f;
        internal const float Descent = 0.2f;

        private string _text = "";
        private TMP_FontAsset _font;
        private Material _sharedMaterial;
        private float _fontSize = 36f;
        /// <summary>
        /// Unlike in TMP, fontStyle, fontWeight, characterSpacing, wordSpacing, wrapping, overflow
        /// mode and auto sizing are only stored and marked dirty here; Layout and
        /// GetPreferredValues never read them.
        /// </summary>
        private FontStyles _fontStyle;
        private FontWeight _fontWeight = FontWeight.Regular;
        private float _characterSpacing;
        private float _wordSpacing;
        private float _lineSpacing;
        private bool _enableVertexGradient;
        private VertexGradient _colorGradient = new VertexGradient(Color.white);
        private TMP_ColorGradient _colorGradientPreset;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        private TextOverflowModes _overflowMode = TextOverflowModes.Overflow;
        private bool _enableWordWrapping = true;
        private bool _richText = true;
        private bool _enableAutoSizing;
        private TMP_TextInfo _textInfo = new TMP_TextInfo();

        public bool havePropertiesChanged { get; set; } = true;
        public TMP_TextInfo textInfo => _textInfo;

        public string text { get => _text; set => Set(ref _text, value ?? ""); }
        public float fontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        public FontStyles fontStyle { get => _fontStyle; set => Set(ref _fontStyle, value); }
        public FontWeight fontWeight { get => _fontWeight; set => Set(ref _fontWeight, value); }
        public float characterSpacing { get => _characterSpacing; set => Set(ref _characterSpacing, value); }
        public float wordSpacing { get => _wordSpacing; set => Set(ref _wordSpacing, value); }
        public float lineSpacing { get => _lineSpacing; set => Set(ref _lineSpacing, value); }
        public bool enableVertexGradient { get => _enableVertexGradient; set => Set(ref _enableVertexGradient, value); }
        public VertexGradient colorGradient { get => _colorGradient; set => Set(ref _colorGradient, value); }
        public TMP_ColorGradient colorGradientPreset { get => _colorGradientPreset; set => Set(ref _colorGradientPreset, value); }
        public TextAlignmentOptions alignment { get => _alignment; set => Set(ref _alignment, value); }
        public TextOverflowModes overflowMode { get => _overflowMode; set => Set(ref _overflowMode, value); }
        public bool enableWordWrapping { get => _enableWordWrapping; set => Set(ref _enableWordWrapping, value); }
        public bool richText { get => _richText; set => Set(ref _richText, value); }
        public bool enableAutoSizing { get => _enableAutoSizing; set => Set(ref _enableAutoSizing, value); }

        /// <summary>Setting a font drops any material set before, so the font's own material is used.</summary>
        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                if (ReferenceEquals(_font, value)) return;
                _font = value;
                _sharedMaterial = null;
                havePropertiesChanged = true;
            }
        }

        public Material fontSharedMaterial
        {
            get => _sharedMaterial ?? (_font != null ? _font.material : null);
            set => Set(ref _sharedMaterial, value);
        }

        public override Color color
        {
            get => base.color;
            set
            {
                if (base.color.Equals(value)) return;
                base.color = value;
                havePropertiesChanged = true;
            }
        }

        // Only a real change marks the text dirty, as TMP's setters do.
        private void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            havePropertiesChanged = true;
        }

        /// <summary>Lays the text out into textInfo (skipped while inactive unless ignoreActiveState).</summary>
        public void ForceMeshUpdate(bool forceTextReparsing = false, bool ignoreActiveState = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            // TMP also builds the text mesh here. This only fills textInfo, so no geometry or
            // vertex colours are produced, and the vertex gradient and its preset never tint
            // anything.
            Layout(_text, _textInfo, rectTransform != null ? rectTransform.rect : default);
            havePropertiesChanged = false;
        }

        /// <summary>(widest line, ascent of the first line + line advances + descent of the last), parsed the same way.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            List<Glyph> glyphs = Parse(text ?? "");
            List<LineMetrics> lines = MeasureLines(glyphs);
            return Extent(lines);
        }

        internal override void OnCloned(Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            base.OnCloned(map);
            _textInfo = new TMP_TextInfo();
            havePropertiesChanged = true;
        }

        private struct Glyph
        {
            public char Char;
            public float Size;
            public byte? Alpha;
        }

        private struct LineMetrics
        {
            public int First;
            public int Count;
            public float Size;
            public float Width;
        }

        private List<Glyph> Parse(string s)
        {
            var glyphs = new List<Glyph>(s.Length);
            var sizes = new Stack<float>();
            float size = _fontSize;
            byte? alpha = null;
            for (int i = 0; i < s.Length; i++)
            {
                // Only <size=…>, </size> and <alpha=#XX> are consumed. Any other tag, such as <b>
                // or <color=…>, fails TryTag, so its characters become glyphs and count toward
                // line widths. TMP removes those tags from the visible text.
                if (_richText && s[i] == '<')
                {
                    int close = s.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        string tag = s.Substring(i + 1, close - i - 1);
                        if (TryTag(tag, ref size, sizes, ref alpha))
                        {
                            i = close;
                            continue;
                        }
                    }
                }
                glyphs.Add(new Glyph { Char = s[i], Size = size, Alpha = alpha });
            }
            return glyphs;
        }

        private bool TryTag(string tag, ref float size, Stack<float> sizes, ref byte? alpha)
        {
            if (tag == "/size")
            {
                size = sizes.Count > 0 ? sizes.Pop() : _fontSize;
                return true;
            }
            // The value must parse as a plain number in points. TMP also accepts forms such as
            // size=50%, size=+4 or size=1.2em; here these fail to parse, so the whole tag is laid
            // out as text.
            if (tag.StartsWith("size=", StringComparison.Ordinal)
                && float.TryParse(tag.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
            {
                sizes.Push(size);
                size = n;
                return true;
            }
            if (tag.StartsWith("alpha=#", StringComparison.Ordinal) && tag.Length == 9
                && byte.TryParse(tag.Substring(7), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte a))
            {
                alpha = a;
                return true;
            }
            return false;
        }

        // Lines end after each '\n'; a line's size is its largest glyph (or the '\n' alone on an empty line).
        private static List<LineMetrics> MeasureLines(List<Glyph> glyphs)
        {
            var lines = new List<LineMetrics>();
            if (glyphs.Count == 0) return lines;
            var line = new LineMetrics();
            for (int i = 0; i <= glyphs.Count; i++)
            {
                bool end = i == glyphs.Count;
                if (!end)
                {
                    Glyph g = glyphs[i];
                    line.Count++;
                    if (g.Char != '\n')
                    {
                        line.Size = Math.Max(line.Size, g.Size);
                        line.Width += Advance * g.Size;
                    }
                    else if (line.Count == 1)
                    {
                        line.Size = g.Size;
                    }
                }
                if (end || glyphs[i].Char == '\n')
                {
                    if (line.Count == 0) line.Size = glyphs[glyphs.Count - 1].Size;
                    lines.Add(line);
                    line = new LineMetrics { First = i + 1 };
                    if (end) break;
                }
            }
            return lines;
        }

        private float LineGap(float prevSize, float nextSize) => Descent * prevSize + Ascent * nextSize + _lineSpacing * 0.01f * _fontSize;

        private Vector2 Extent(List<LineMetrics> lines)
        {
            if (lines.Count == 0) return Vector2.zero;
            float width = 0f, height = Ascent * lines[0].Size + Descent * lines[lines.Count - 1].Size;
            for (int i = 0; i < lines.Count; i++)
            {
                width = Math.Max(width, lines[i].Width);
                if (i > 0) height += LineGap(lines[i - 1].Size, lines[i].Size);
            }
            return new Vector2(width, height);
        }

        // The block is centred vertically in the rect and each line horizontally on its centre, whatever the alignment.
        private void Layout(string s, TMP_TextInfo info, Rect rect)
        {
            info.Clear();
            List<Glyph> glyphs = Parse(s);
            List<LineMetrics> lines = MeasureLines(glyphs);
            if (info.characterInfo.Length < glyphs.Count)
                info.characterInfo = new TMP_CharacterInfo[Math.Max(glyphs.Count, info.characterInfo.Length * 2)];
            info.characterCount = glyphs.Count;
            info.lineCount = lines.Count;
            if (lines.Count == 0) return;
            float height = Extent(lines).y;
            float baseline = rect.center.y + height * 0.5f - Ascent * lines[0].Size;
            Color baseColor = color;
            for (int l = 0; l < lines.Count; l++)
            {
                LineMetrics line = lines[l];
                if (l > 0) baseline -= LineGap(lines[l - 1].Size, line.Size);
                float x = rect.center.x - line.Width * 0.5f;
                for (int i = line.First; i < line.First + line.Count; i++)
                {
                    Glyph g = glyphs[i];
                    float adv = g.Char == '\n' ? 0f : Advance * g.Size;
                    float top = baseline + Ascent * g.Size, bottom = baseline - Descent * g.Size;
                    Color32 c = baseColor;
                    if (g.Alpha.HasValue) c.a = g.Alpha.Value;
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = g.Char,
                        lineNumber = l,
                        isVisible = !char.IsWhiteSpace(g.Char),
                        pointSize = g.Size,
                        baseLine = baseline,
                        bottomLeft = new Vector3(x, bottom, 0f),
                        topLeft = new Vector3(x, top, 0f),
                        topRight = new Vector3(x + adv, top, 0f),
                        bottomRight = new Vector3(x + adv, bottom, 0f),
                        color = c,
                    };
                    x += adv;
                }
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
