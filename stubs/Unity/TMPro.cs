// Stand-in for TextMeshPro (part of the plug-in's host): a plain replacement written from the plug-in's calls, not the real package.
// Text components keep their settings; sizes are estimated, no glyphs are laid out.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset font;
        /// <summary>Made once, and again after Engine.Reset destroyed it.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (font == null) { font = ScriptableObject.CreateInstance<TMP_FontAsset>(); font.name = "LiberationSans SDF"; }
                return font;
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string textField = "";
        public virtual string text { get => textField; set { textField = value ?? ""; dirty = true; } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public virtual Vector4 margin { get; set; }
        public int maxVisibleLines { get; set; } = 99999;
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white, Color.white, Color.white, Color.white);
        public bool enableVertexGradient { get; set; }

        /// <summary>
        /// A plain estimate: rich-text tags are dropped, a Latin character is 0.55 of the font size
        /// wide and a CJK one a full size, lines are 1.2 sizes high, and with word wrapping lines
        /// break at spaces (CJK anywhere) to fit the width less the margins. Auto-sizing measures at
        /// the maximum size. The margins are included.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            Vector4 m = margin;
            float wrap = enableWordWrapping ? width - m.x - m.z : float.PositiveInfinity;
            float widest = 0, x = 0;
            int lines = 0;
            foreach (string line in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
            {
                lines++; x = 0;
                for (int i = 0; i < line.Length;)
                {
                    int j = i + 1;
                    if (line[i] == ' ') while (j < line.Length && line[j] == ' ') j++;
                    else if (!Wide(line[i])) while (j < line.Length && line[j] != ' ' && !Wide(line[j])) j++;
                    float w = 0;
                    for (int k = i; k < j; k++) w += Advance(line[k], size);
                    if (line[i] == ' ') { if (x > 0) x += w; }
                    else if (w <= wrap || j - i == 1) { if (x > 0 && x + w > wrap) { widest = Mathf.Max(widest, x); lines++; x = 0; } x += w; }
                    else for (int k = i; k < j; k++)
                    {
                        // A word longer than the line is broken between characters.
                        float a = Advance(line[k], size);
                        if (x > 0 && x + a > wrap) { widest = Mathf.Max(widest, x); lines++; x = 0; }
                        x += a;
                    }
                    i = j;
                }
                widest = Mathf.Max(widest, x);
            }
            return new Vector2(widest + m.x + m.z, lines * size * 1.2f + m.y + m.w);
        }
        static bool Wide(char c) => c >= 0x2E80;
        static float Advance(char c, float size) => Wide(c) ? size : size * .55f;

        /// <summary>No glyphs: the text adds no vertices.</summary>
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text { }
}
