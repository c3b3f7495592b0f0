// Stand-in for TextMeshPro: text components as data holders that measure their text (fixed glyph width, wrapping, line height).
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { TopLeft, Center }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset { }

    public class TMP_Text : MaskableGraphic
    {
        /// <summary>Advance of one glyph and height of one line, in ems (multiples of fontSize).</summary>
        public const float GlyphEm = 0.55f, LineEm = 1.2f;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }

        /// <summary>Size the text needs; wraps at the box's inner width when word wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            float width = float.PositiveInfinity;
            if (enableWordWrapping && transform is RectTransform rt && rt.rect.width - margin.x - margin.z > 0f)
                width = rt.rect.width - margin.x - margin.z;
            return Measure(text, width);
        }

        /// <summary>Size the text needs within that width (wrapping when word wrapping is on).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            Measure(text, enableWordWrapping ? width : float.PositiveInfinity);

        Vector2 Measure(string s, float maxWidth)
        {
            if (string.IsNullOrEmpty(s)) return Vector2.zero;
            if (richText) s = StripTags(s);
            // Every glyph gets the same advance here, and font, fontStyle and enableAutoSizing
            // leave it unchanged. TextMeshPro measures each glyph from the font asset.
            float advance = fontSize * (GlyphEm + characterSpacing / 100f);
            int maxChars = float.IsInfinity(maxWidth) || float.IsNaN(maxWidth) || advance <= 0f
                ? int.MaxValue : Math.Max(1, (int)Math.Floor(maxWidth / advance + 1e-4));
            int widest = 0, lines = 0;
            foreach (var para in s.Replace("\r", "").Split('\n'))
            {
                int cur = 0;
                lines++;
                foreach (var word in para.Split(' '))
                {
                    int len = word.Length;
                    if (cur > 0 && cur + 1 + len <= maxChars) { cur += 1 + len; continue; }
                    if (cur > 0) { widest = Math.Max(widest, cur); lines++; }
                    for (; len > maxChars; len -= maxChars) { widest = maxChars; lines++; }
                    cur = len;
                }
                widest = Math.Max(widest, cur);
            }
            return new Vector2(widest * advance, lines * fontSize * LineEm);
        }

        /// <summary>
        /// This drops every span from '&lt;' to the next '&gt;', and an unclosed '&lt;' drops the
        /// rest of the string. TextMeshPro removes only tags it recognizes and shows any other text
        /// in angle brackets as written.
        /// </summary>
        static string StripTags(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool tag = false;
            foreach (char c in s)
            {
                if (c == '<') tag = true;
                else if (c == '>' && tag) tag = false;
                else if (!tag) sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
