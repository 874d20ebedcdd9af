/*
 * Extends ResponseModelDTO with a faena audit: the header, the Facturas and Conciliacion lists,
 * both totals and ToleranciaPorcentaje.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaAuditoriaResponseDTO : ResponseModelDTO
{
    public List<ConciliacionLineaDTO> Conciliacion { get; set; } = new();
    public List<FacturaFaenaDTO> Facturas { get; set; } = new();
    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    public FaenaCabeceraDTO Faena { get; set; }
    public decimal ToleranciaPorcentaje { get; set; }
    public decimal TotalCalculado { get; set; }
    public decimal TotalFacturado { get; set; }
}
