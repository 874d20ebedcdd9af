using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaTrozadoResponseDTO : ResponseModelDTO
{
    public string BaseCuarteo { get; set; } = string.Empty;
    public FaenaCabeceraDTO Faena { get; set; }
    public bool Items { get; set; }
    public bool MediasSinTrozado { get; set; }
    public string TarifaCuarteo { get; set; } = string.Empty;
    public decimal TotalCostoCuarteo { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalKgEntrada { get; set; }
    public decimal TotalKgObtenido { get; set; }
    public decimal TotalMermaKg { get; set; }
    public decimal TotalMermaPorcentaje { get; set; }
}
