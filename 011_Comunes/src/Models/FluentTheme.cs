/*
 * Theme settings that default to light mode and a preset primary color.
 */
namespace Comunes.Models
{
    public class FluentTheme
    {
        public string mode { get; set; } = "light";
        public string primarycolor { get; set; } = "#0DBCDB";

    }
}
