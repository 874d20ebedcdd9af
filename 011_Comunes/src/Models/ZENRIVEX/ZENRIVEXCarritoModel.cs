/*
 * One cart line. Only CodArt, Descripcion and Cantidad carry a DisplayName. Subtotal is a stored
 * value and is not derived here from Cantidad and Costo.
 */
using System;
using System.ComponentModel;

namespace Comunes.Models.ZENRIVEX
{
    public class ZENRIVEXCarritoModel
    {
        [DisplayName("Artículo")]
        public string CodArt { get; set; }

        [DisplayName("Descripción")]
        public string Descripcion { get; set; }

        public DateTime Fecha { get; set; }

        [DisplayName("Cantidad")]
        public int Cantidad { get; set; }

        public decimal Costo { get; set; }

        public decimal Subtotal { get; set; }
    }
}
