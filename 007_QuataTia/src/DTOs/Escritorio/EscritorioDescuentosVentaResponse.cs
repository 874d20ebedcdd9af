/*
 * Shapes a sale-discount lookup. The request names a client, an article and a quantity. The
 * response returns a list of discount rows and a summary string, along with the shared success and
 * error fields.
 */
using System;
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Escritorio
{
    public class EscritorioDescuentosVentaRequest
    {
        public int Cliente { get; set; }
        public string Articulo { get; set; } = "";
        /// <summary>
        /// Starts at minus one, not zero, so an unset quantity differs from an explicit zero.
        /// </summary>
        public decimal Cantidad { get; set; } = decimal.MinusOne;
    }

    public class EscritorioDescuentoVentaDTO
    {
        public int Numint { get; set; }
        public short Tipo { get; set; }
        public decimal Volume { get; set; }
        public decimal Maximo { get; set; }
        public decimal Multip { get; set; }
        public DateTime? Fecvig { get; set; }
        public DateTime? Feccad { get; set; }
        public string Nombre { get; set; } = "";
        public string Strdes { get; set; } = "";
        public string Color { get; set; } = "";
    }

    public class EscritorioDescuentosVentaResponse : ResponseModelDTO
    {
        public string Strdes { get; set; } = "";
        public List<EscritorioDescuentoVentaDTO> Descuentos { get; set; } = new List<EscritorioDescuentoVentaDTO>();
    }
}
