// Stand-in for FastReport's WinForms shapes (as FastReport ships them for non-Windows builds): the layout
// enums its objects take. Values as in System.Windows.Forms.
namespace System.Windows.Forms
{
    [Flags]
    public enum AnchorStyles
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8
    }

    public enum DockStyle
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 3,
        Right = 4,
        Fill = 5
    }

    public enum PictureBoxSizeMode
    {
        Normal = 0,
        StretchImage = 1,
        AutoSize = 2,
        CenterImage = 3,
        Zoom = 4
    }
}
