using System;

namespace QuataTia.DTOs.Faenas.Costeo
{
    /// <summary>Filtros del panel de Costeo de Faena.</summary>
    public class FaenasPanelFiltrosDTO
    {
        public DateTime? FechaDesde { get; set; }

        public DateTime? FechaHasta { get; set; }

        public string? Estado { get; set; }

        /// <summary>Cantidad máxima de filas devueltas.</summary>
        public int Top { get; set; } = 20;
    }
}
