/*
 * Describes one button by name, text, tooltip, style classes and color; only RgbColor starts
 * non-null.
 */
namespace Comunes.Models
{
    public class ButtonModel
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string Style { get; set; }
        public string RgbColor { get; set; } = string.Empty;
    }
}
