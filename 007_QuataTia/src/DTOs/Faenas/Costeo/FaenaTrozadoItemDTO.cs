/*
 * One trozado row for a media: KgEntrada, KgObtenido, the KgCare, KgCortito, KgCostillar and
 * KgPierna weights, merma values, Nivel strings and CostoCuarteo. The trozado request and response
 * both use it as their item type.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaTrozadoItemDTO
{
    public int Correlativo { get; set; }
    public decimal CostoCuarteo { get; set; }
    public DateTime? Fecha { get; set; }
    public decimal KgCare { get; set; }
    public decimal KgCortito { get; set; }
    public decimal KgCostillar { get; set; }
    public decimal KgEntrada { get; set; }
    public decimal KgObtenido { get; set; }
    public decimal KgPierna { get; set; }
    public int Media { get; set; }
    /// <summary>
    /// MermaExcedida, MermaKg and MermaPorcentaje are stored alongside the kilos; nothing in this
    /// class derives them.
    /// </summary>
    public bool MermaExcedida { get; set; }
    public decimal MermaKg { get; set; }
    public decimal MermaPorcentaje { get; set; }
    public string NivelCare { get; set; } = string.Empty;
    public string NivelCortito { get; set; } = string.Empty;
    public string NivelPierna { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string NumeroTroceo { get; set; } = string.Empty;
    public string TipoMedia { get; set; } = string.Empty;
}
