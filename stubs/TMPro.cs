// Stand-in for TextMeshPro (TMPro): a text component whose preferred size is a plain estimate of
// half the font size per character and 1.2 font sizes per line. Nothing is drawn.
using System;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public class TMP_FontAsset { }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 20f;
        public Color color { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        public Vector2 GetPreferredValues(string value) => GetPreferredValues(value, float.PositiveInfinity, 0f);

        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            float line = (value ?? "").Length * fontSize * 0.5f;
            int lines = textWrappingMode == TextWrappingModes.Normal && width > 0 && line > width
                ? (int)Math.Ceiling(line / width) : 1;
            return new Vector2(Math.Min(line, width), lines * fontSize * 1.2f);
        }
    }
}
