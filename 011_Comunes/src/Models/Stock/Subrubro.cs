/*
 * Holds an int Numero, a Nombre and an int Rubro.
 */
namespace Comunes.Models.Stock
{
    public class Subrubro
    {
		public int Numero { get; set; }


        public string Nombre { get; set; }

        public int Rubro { get; set; }
    }
}
