namespace QuataTia.DTOs.BuhoV2;

public class MovimientoBuhoDTO
{
    public int Id { get; set; }
    public DateTime Momento { get; set; }
    public string Tipo { get; set; } = string.Empty;
    /// <summary>Con signo: lo que entra suma, lo que sale resta.</summary>
    public decimal Cantidad { get; set; }
    /// <summary>El saldo después del movimiento; sólo en los movimientos de un artículo.</summary>
    public decimal? Saldo { get; set; }
    public short Deposito { get; set; }
    public int Ubicacion { get; set; }
    /// <summary>Lo otro del movimiento: la posición (por artículo) o el artículo (por posición).</summary>
    public string Codigo { get; set; } = string.Empty;
    public string? Nombre { get; set; }
}
