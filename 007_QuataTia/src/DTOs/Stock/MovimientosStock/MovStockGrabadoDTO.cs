namespace QuataTia.DTOs.Stock.MovimientosStock;

/// <summary>
/// Cabecera + detalle de un movimiento ya grabado.
/// </summary>
public class MovStockGrabadoDTO
{
    /// <summary>
    /// Header and lines of a saved movement. When Success is false, only Error is meaningful.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int Nroint { get; set; }
    public string? Nrocom { get; set; }
    public string Compro { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public short Deposi { get; set; }
    public string? NomDep { get; set; }
    public string? Observ { get; set; }
    public short Respon { get; set; }
    public string? NomRespon { get; set; }
    public List<MovStockLineaGrabadaDTO> Lineas { get; set; } = new();
}

public class MovStockLineaGrabadaDTO
{
    /// <summary>
    /// Line number inside the movement.
    /// </summary>
    public int Numero { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string? Descri { get; set; }
    public decimal Cantidad { get; set; }
    /// <summary>
    /// Physical stock recorded with the line. It may be null.
    /// </summary>
    public decimal? Stkfis { get; set; }
    public int Ubicar { get; set; }
    public string? NomUbi { get; set; }
    public string? Serial { get; set; }
    /// <summary>
    /// Serial or lot number of the line. It is paired with Serial.
    /// </summary>
    public int Nroser { get; set; }
}
