/*
 * A flat row of five string fields, all starting null.
 */
namespace Comunes.Models.Stock
{
    public class AplicacionXArticulo
    {

        public string NUMMOD { get; set; }
        public string MODELO { get; set; }
        public string NUMMAR { get; set; }
        public string MARCA { get; set; }
        public string ORDEN { get; set; }
    }
}
