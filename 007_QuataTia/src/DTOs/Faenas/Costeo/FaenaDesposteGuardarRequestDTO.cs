/*
 * Shapes the request that saves a boning report: a header with batch, report number and date, plus
 * detail lines. Each detail line mirrors FaenaDesposteDetalleDTO but has no description and no
 * labour, bag or box cost fields, so the saved request carries no costs.
 */
using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Faenas.Costeo
{
    /// <summary>La mano de obra no viaja en el detalle a guardar.</summary>
    public class FaenaDesposteDetalleGuardarDTO
    {
        public int Numero { get; set; }
        public string Tipo { get; set; } = "E";
        public string? Articulo { get; set; }
        public string? Cuarto { get; set; }
        public int CorrelativoOrigen { get; set; }
        public decimal Kilos { get; set; }
        public int Cajas { get; set; }
        public string? TipoBolsa { get; set; }
        public int UnidadesBolsa { get; set; }
        public string? NivelFrralsarendo { get; set; }
        public bool EsSubproducto { get; set; }
    }

    public class FaenaDesposteGuardarRequestDTO
    {
        public int Faena { get; set; }
        public string? NumeroReporte { get; set; }
        public DateTime? Fecha { get; set; }
        /// <summary>
        /// Starts as an empty list, so code that reads it does not need a null check unless a null
        /// is assigned.
        /// </summary>
        public List<FaenaDesposteDetalleGuardarDTO> Detalle { get; set; } = new();
    }
}
