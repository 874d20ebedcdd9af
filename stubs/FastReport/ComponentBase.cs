// Stand-in for FastReport (not served): the positioned, printable report objects and what they carry
// (bounds, anchor/dock, border, fill colour, hyperlink, grow/shrink, the AfterData event).
using System.Drawing;
using System.Windows.Forms;

namespace FastReport
{
    public class ComponentBase : Base
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public virtual float Width { get; set; }
        public virtual float Height { get; set; }
        public bool Visible { get; set; } = true;
        public AnchorStyles Anchor { get; set; } = AnchorStyles.Left | AnchorStyles.Top;
        public DockStyle Dock { get; set; }

        public RectangleF Bounds
        {
            get => new RectangleF(Left, Top, Width, Height);
            set
            {
                Left = value.Left;
                Top = value.Top;
                Width = value.Width;
                Height = value.Height;
            }
        }
    }

    public class ReportComponentBase : ComponentBase
    {
        public Border Border { get; set; } = new Border();
        public Color FillColor { get; set; } = Color.Transparent;
        public Hyperlink Hyperlink { get; set; } = new Hyperlink();
        /// <summary>
        /// CanGrow, CanShrink and Printable are only stored, since nothing is laid out or printed
        /// here; FastReport resizes and skips objects by them.
        /// </summary>
        public bool CanGrow { get; set; }
        public bool CanShrink { get; set; }
        public bool Printable { get; set; } = true;
        public bool Exportable { get; set; } = true;

        /// <summary>Raised after the object takes its data for a row; the stand-in prepares no rows, so it is never raised.</summary>
        public event EventHandler? AfterData;

        protected void OnAfterData() => AfterData?.Invoke(this, EventArgs.Empty);
    }

    public class BreakableComponent : ReportComponentBase
    {
        public bool CanBreak { get; set; } = true;
    }

    [Flags]
    public enum BorderLines
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
        All = 15
    }

    public class Border
    {
        public BorderLines Lines { get; set; }
        public Color Color { get; set; } = Color.Black;
        public float Width { get; set; } = 1f;
    }

    public enum HyperlinkKind
    {
        URL,
        PageNumber,
        Bookmark,
        DetailReport,
        DetailPage,
        Custom
    }

    public class Hyperlink
    {
        public HyperlinkKind Kind { get; set; }
        public string Value { get; set; } = "";
        public string Expression { get; set; } = "";
    }
}
