namespace QuataTia.DTOs.Tesoreria;

/// <summary>
/// Operación de cobro que arma el cliente: los medios (renglones), el total de las facturas, la
/// cuenta contable contra la que se cobra, la fecha, el concepto y la aclaración.
/// </summary>
public class CajasOperacionDTO
{
    public List<CajasTraspasoLineaDTO> Renglones { get; set; } = new();
    public decimal Total { get; set; }
    public string CuentaContable { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public string Concepto { get; set; } = string.Empty;
    public string Aclaracion { get; set; } = string.Empty;
}
