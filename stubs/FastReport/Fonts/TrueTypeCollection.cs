// Stand-in for FastReport (not served): the hook through which the engine asks for font file data. The
// stand-in draws nothing, so it never asks; the handlers are kept for when it does.
using System.Drawing;

namespace FastReport.Fonts
{
    public delegate void RequestFontDataHandler(Font font, out Stream? stream);

    public static class TrueTypeCollection
    {
        public static event RequestFontDataHandler? OnRequestFontData;
    }
}
