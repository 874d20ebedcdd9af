/*
 * Carries the header of an invoice to save for a slaughter batch, with its line items in a list
 * that starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Faenas.Costeo
{
    /// <summary>
    /// Cabecera de una factura de faena, con sus ítems en <see cref="SubItems"/>.
    /// </summary>
    public class FacturaGuardarRequestDTO
    {
        public int Numero { get; set; }
        public int Faena { get; set; }
        public int Proveedor { get; set; }
        /// <summary>
        /// Tipo defaults to "H" and Estado defaults to "P" when the caller leaves them out.
        /// </summary>
        public string Tipo { get; set; } = "H";
        public string NumeroFactura { get; set; } = string.Empty;
        public DateTime? Fecha { get; set; }
        public decimal ImporteTotal { get; set; }
        public string Estado { get; set; } = "P";
        public string Obsolmedornes { get; set; } = string.Empty;
        public string Archivo { get; set; } = string.Empty;
        public List<FacturaSubItemDTO> SubItems { get; set; } = new();
    }
}
