namespace QuataTia.DTOs.Tesoreria;

/// <summary>
/// Operación de cobro reconstruida en el servidor: renglones con monto, turno abierto donde se
/// graba y la diferencia entre el total y los medios.
/// </summary>
public class TraspasoCajasOperacionDTO
{
    public List<CajasTraspasoLineaDTO> Renglones { get; set; } = new();
    public decimal Diferencia { get; set; }
    public string CuentaContable { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public int Turno { get; set; }
    public string Concepto { get; set; } = string.Empty;
    public string Aclaracion { get; set; } = string.Empty;
}
