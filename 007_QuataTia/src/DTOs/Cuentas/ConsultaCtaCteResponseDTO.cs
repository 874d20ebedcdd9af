namespace QuataTia.DTOs.Cuentas;

/// <summary>
/// Resultado de Consulta de Cta. Cte: se completa la lista según lo filtrado (saldos o
/// pendientes) y se le suma el total.
/// </summary>
public class ConsultaCtaCteResponseDTO
{
    /// <summary>
    /// Stand-alone flags, not ResponseModelDTO. Success is true by default, so a failure must set
    /// it false explicitly.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? Error { get; set; }
    /// <summary>
    /// Tells which list is filled: Saldos when true, Pendientes when false; the other one stays
    /// empty.
    /// </summary>
    public bool VerSaldos { get; set; } = true;
    public List<ConsultaCtaCteSaldoDTO> Saldos { get; set; } = [];
    public List<ConsultaCtaCtePendienteDTO> Pendientes { get; set; } = [];
    /// <summary>
    /// Row count of whichever list is filled.
    /// </summary>
    public int Cantidad { get; set; }
    public decimal SaldoTotal { get; set; }
}

/// <summary>Una línea por cuenta, cuando la consulta arma saldos.</summary>
public class ConsultaCtaCteSaldoDTO
{
    public int CtaCte { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public string TipoCuenta { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Localidad { get; set; } = string.Empty;
    public string Representante { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public DateTime? Desde { get; set; }
    public decimal Saldo { get; set; }
}

/// <summary>Una línea por comprobante pendiente, cuando la consulta arma el detalle.</summary>
public class ConsultaCtaCtePendienteDTO
{
    public int CtaCte { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    /// <summary>
    /// Entry number of the voucher.
    /// </summary>
    public int Asient { get; set; }
    public DateTime Fecha { get; set; }
    public DateTime? FecVen { get; set; }
    public string Concepto { get; set; } = string.Empty;
    /// <summary>
    /// Day count the server works out for the voucher, set by the server, not by the client.
    /// </summary>
    public int Dias { get; set; }
    public short Tipcom { get; set; }
    /// <summary>Código del comprobante.</summary>
    public string Compro { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal SaldoComprobante { get; set; }
    /// <summary>
    /// Running total across the voucher rows, in the order they are returned. For example, balances
    /// of 100 and then 50 give 100 and then 150, so reordering the rows breaks it.
    /// </summary>
    public decimal SaldoAcumulado { get; set; }
}
