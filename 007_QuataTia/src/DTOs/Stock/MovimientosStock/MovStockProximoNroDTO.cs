namespace QuataTia.DTOs.Stock.MovimientosStock;

/// <summary>
/// Next comprobante number for a booklet, shown before saving.
/// </summary>
public class MovStockProximoNroDTO
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Nrocom { get; set; }
    public short Talonario { get; set; }
    public string? Letra { get; set; }
    public short PtoVta { get; set; }
}
