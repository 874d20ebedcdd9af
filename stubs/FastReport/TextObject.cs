// Stand-in for FastReport (not served): the text object and its alignment, shrink and render settings.
// Nothing is drawn: the measurements count lines of the text, with no font metrics.
using System.Drawing;
using FastReport.Format;

namespace FastReport
{
    public enum HorzAlign { Left, Center, Right, Justify }

    public enum VertAlign { Top, Center, Bottom }

    public enum AutoShrinkMode { None, FontSize, FontWidth }

    public enum TextRenderType { Default, HtmlTags, HtmlParagraph, Inline }

    public class TextObjectBase : BreakableComponent
    {
        public string Text { get; set; } = "";
        public FormatBase Format { get; set; } = new GeneralFormat();
        public bool AllowExpressions { get; set; } = true;
        public bool HideZeros { get; set; }
    }

    public class TextObject : TextObjectBase
    {
        protected override string BaseName => "Text";

        public HorzAlign HorzAlign { get; set; }
        public VertAlign VertAlign { get; set; }
        public int Angle { get; set; }
        public bool WordWrap { get; set; } = true;
        public bool Clip { get; set; } = true;
        public bool AutoWidth { get; set; }
        public AutoShrinkMode AutoShrink { get; set; }
        public TextRenderType TextRenderType { get; set; }
        public Color TextColor { get; set; } = Color.Black;

        /// <summary>No font is made by default: System.Drawing fonts need GDI+, which outside Windows is not there.</summary>
        public Font? Font { get; set; }

        /// <summary>The stand-in has no font metrics: fails as FastReport would without a font to measure with.</summary>
        public float CalcHeight() => throw new NotSupportedException("FastReport stand-in: no text measurement (no renderer).");

        public float CalcWidth() => throw new NotSupportedException("FastReport stand-in: no text measurement (no renderer).");
    }
}
