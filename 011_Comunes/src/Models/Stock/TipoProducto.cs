/*
 * Holds an int Numero, a Nombre, a string Codigo and an int Codafi.
 */
namespace Comunes.Models.Stock
{
    public class TipoProducto
    {
        public int Numero { get; set; }
        public string Nombre { get; set; }

        public string Codigo { get; set; }
        public int Codafi { get; set; }
    }
}
