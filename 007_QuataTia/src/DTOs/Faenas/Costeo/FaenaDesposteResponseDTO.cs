/*
 * Returns a boning report for one slaughter batch. It extends the shared response model with the
 * batch header, weight and cost totals, and the lines split into input and output lists.
 */
using System;
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo
{
    public class FaenaDesposteResponseDTO : ResponseModelDTO
    {
        public FaenaCabeceraDTO Faena { get; set; } = null!;
        public int Desposte { get; set; }
        public string? NumeroReporte { get; set; }
        public DateTime? Fecha { get; set; }
        public decimal KgIngreso { get; set; }
        public decimal KgEgreso { get; set; }
        public decimal KgNoble { get; set; }
        /// <summary>
        /// MermaKg and MermaPorcentaje are plain values filled by whoever builds the response;
        /// nothing here derives them from KgIngreso and KgEgreso.
        /// </summary>
        public decimal MermaKg { get; set; }
        public decimal MermaPorcentaje { get; set; }
        public decimal TotalManoObra { get; set; }
        public decimal TotalBolsas { get; set; }
        public decimal TotalCajas { get; set; }
        public List<FaenaDesposteDetalleDTO> Ingresos { get; set; } = new();
        public List<FaenaDesposteDetalleDTO> Egresos { get; set; } = new();
    }
}
