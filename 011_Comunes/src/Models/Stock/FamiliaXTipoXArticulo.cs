/*
 * A flat row that mixes string, decimal and int fields. Only NOMSUB has an initializer, so it
 * starts empty while the other strings start null.
 */
using System;

namespace Comunes.Models.Stock
{
    public class FamiliaXTipoXArticulo
    {

        public string TIPO { get; set; }
        public string ORDEN { get; set; }
        public string TIPPRO { get; set; }
        public string MARCA { get; set; }
        public decimal PRELIS { get; set; }
        public string DESCRIMANUAL { get; set; }
        /// <summary>
        /// STKDIS is a string here, while the property with the same name on Producto is a decimal.
        /// </summary>
        public string STKDIS { get; set; }
        public decimal PRECIO { get; set; }
        public decimal DESCUE { get; set; }
        public string ORIGEN { get; set; }
        public string DESTINO { get; set; }
        public string DESCRI { get; set; }
        public string RELACION_GENERADA { get; set; }
        public int IMGART { get; set; }
        public string NOMSUB { get; set; } = String.Empty;
    }
}
