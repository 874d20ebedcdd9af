using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaAuditoriaResponseDTO : ResponseModelDTO
{
    public List<ConciliacionLineaDTO> Conciliacion { get; set; } = new();
    public string Facturas { get; set; } = string.Empty;
    public FaenaCabeceraDTO Faena { get; set; }
    public decimal ToleranciaPorcentaje { get; set; }
    public decimal TotalCalculado { get; set; }
    public decimal TotalFacturado { get; set; }
}
