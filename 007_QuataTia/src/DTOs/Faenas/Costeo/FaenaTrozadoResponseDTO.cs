/*
 * Extends ResponseModelDTO with a trozado listing: the header, the Items, BaseCuarteo and
 * TarifaCuarteo, and stored totals across kilos, merma and cost.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaTrozadoResponseDTO : ResponseModelDTO
{
    public string BaseCuarteo { get; set; } = string.Empty;
    public FaenaCabeceraDTO Faena { get; set; }
    public List<FaenaTrozadoItemDTO> Items { get; set; } = new();
    public int MediasSinTrozado { get; set; }
    public decimal TarifaCuarteo { get; set; }
    public decimal TotalCostoCuarteo { get; set; }
    /// <summary>
    /// A separate integer that is not read from Items.Count, so the two may differ.
    /// </summary>
    public int TotalItems { get; set; }
    public decimal TotalKgEntrada { get; set; }
    public decimal TotalKgObtenido { get; set; }
    public decimal TotalMermaKg { get; set; }
    public decimal TotalMermaPorcentaje { get; set; }
}
