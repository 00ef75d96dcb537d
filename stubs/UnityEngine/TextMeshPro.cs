// Stand-in for the text-mesh UI package (TMPro TextMeshProUGUI and friends): a label holding its text, with a rough size estimate.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        Midline = 4610, MidlineLeft = 4609, MidlineRight = 4612
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject { public Material material { get; set; } }

    // A text label. Its measured size is estimated from the character count: 0.5 em per character, 1.2 em per line.
    public class TMP_Text : MaskableGraphic
    {
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public Vector2 GetPreferredValues(string s)
        {
            if (richText) s = System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
            var lines = (s ?? "").Split('\n');
            int longest = 0; foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
        // Where the text lies in the label's own space, aligned by the alignment's horizontal and vertical parts.
        public Bounds textBounds
        {
            get
            {
                var r = rectTransform.rect; var s = GetPreferredValues(text); int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + s.x / 2 : (a & 4) != 0 ? r.xMax - s.x / 2 : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - s.y / 2 : (a & 1024) != 0 ? r.yMin + s.y / 2 : r.center.y;
                return new Bounds(new Vector3(x, y), new Vector3(s.x, s.y));
            }
        }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
