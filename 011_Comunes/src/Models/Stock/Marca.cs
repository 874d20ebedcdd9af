/*
 * Holds an int Numero, a Nombre, Observ text, and Nivel_Destacado and Imagen as ints.
 */
namespace Comunes.Models.Stock
{
    public class Marca
    {
        public int Numero { get; set; }
        public string Nombre { get; set; }
        public string  Observ { get; set; }
        public int Nivel_Destacado { get; set; }
        public int Imagen { get; set; }
    }
}
