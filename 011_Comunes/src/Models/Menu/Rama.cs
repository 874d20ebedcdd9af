/*
 * A branch record with a code, a label, a Padre string, two image strings and an Oculta flag that
 * starts at false.
 */
namespace Comunes.Models.Menu
{
    public class Rama
    {
        public string? Codigo { get; set; }
        public string? Label { get; set; }
        public string? Padre { get; set; }
        public string? Image1 { get; set; }
        public string? Image2 { get; set; }
        public bool Oculta { get; set; }
    }
}
