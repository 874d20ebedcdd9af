/*
 * Holds an int Numero, a Nombre and an int Unineg.
 */
namespace Comunes.Models.Stock
{
    public class Rubro
    {
        public int Numero { get; set; }
        public string Nombre { get; set; }
        public int Unineg { get; set; }
    }
}
