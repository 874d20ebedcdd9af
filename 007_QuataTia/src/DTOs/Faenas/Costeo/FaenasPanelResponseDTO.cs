/*
 * Holds the data for the batch costing panel. It defines a list row per slaughter batch and a
 * planned-versus-actual row, and the panel response carries period totals, the latest batch and a
 * list of each row type.
 */
using System;
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo
{
    public class FaenaListadoItemDTO
    {
        public int Numero { get; set; }
        public string? NumeroFaena { get; set; }
        public DateTime Fecha { get; set; }
        public string Proveedor { get; set; } = string.Empty;
        public string Frigorifico { get; set; } = string.Empty;
        public int Cabezas { get; set; }
        public int Medias { get; set; }
        public decimal KgCanal { get; set; }
        public decimal Rinde { get; set; }
        public string Estado { get; set; } = string.Empty;
        public string NombreEstado { get; set; } = string.Empty;
        public bool TieneTrozado { get; set; }
        public bool TieneDesposte { get; set; }
        public bool TieneResumen { get; set; }
    }

    public class FaenaPlanVsRealDTO
    {
        public string Etiqueta { get; set; } = string.Empty;
        public DateTime? Fecha { get; set; }
        public int AnimalesPlanificados { get; set; }
        public int CabezasFaenadas { get; set; }
        /// <summary>
        /// Actual minus planned head count. For example, 48 planned and 45 slaughtered give -3, so
        /// a negative value means fewer head than planned.
        /// </summary>
        public int Desvio => CabezasFaenadas - AnimalesPlanificados;
        public bool Ejecutada { get; set; }
    }

    public class FaenasPanelResponseDTO : ResponseModelDTO
    {
        /// <summary>
        /// Nullable, unlike the two lists, which start empty, so readers must check it before use.
        /// </summary>
        public FaenaListadoItemDTO? UltimaFaena { get; set; }
        public decimal CostoGanchoKg { get; set; }
        public decimal CostoBaseKg { get; set; }
        public decimal MermaPorcentaje { get; set; }
        public decimal KgCanalPeriodo { get; set; }
        public int CabezasPeriodo { get; set; }
        public int FaenasPeriodo { get; set; }
        public List<FaenaPlanVsRealDTO> PlanVsReal { get; set; } = new();
        public List<FaenaListadoItemDTO> Faenas { get; set; } = new();
    }
}
