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
    /// <summary>Generated number; null when the number is typed in or the booklet cannot issue.</summary>
    public string? Numero { get; set; }
    public bool EsGenerado { get; set; }
    /// <summary>Why the booklet cannot issue now.</summary>
    public string? Motivo { get; set; }
    public bool BloqueadoPorUsuario { get; set; }
}
