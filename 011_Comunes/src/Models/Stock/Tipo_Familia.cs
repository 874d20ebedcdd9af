/*
 * Holds an int NUMERO, a NOMBRE, and two shorts, BIDIRE and SINDES.
 */
namespace Comunes.Models.Stock
{
    public class Tipo_Familia
    {
        public int NUMERO { get; set; }
        public string NOMBRE { get; set; }
        public short BIDIRE { get; set; }
        public short SINDES { get; set; }
    }
}
