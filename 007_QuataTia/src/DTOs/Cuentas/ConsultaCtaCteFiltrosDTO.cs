namespace QuataTia.DTOs.Cuentas;

/// <summary>
/// Filtros de la pantalla Consulta de Cta. Cte. Los mismos campos comparten las dos consultas
/// posibles: solo el resultado cambia según se arme a saldos o a pendientes.
/// </summary>
public class ConsultaCtaCteFiltrosDTO
{
    /// <summary>
    /// Defaults give an account-type 1 balance query that only lists non-zero balances in real
    /// figures. Zero in Cuenta and in the short ids usually means no filter.
    /// </summary>
    public short TipCta { get; set; } = 1;
    public int Cuenta { get; set; }
    public bool VerSaldos { get; set; } = true;
    public bool SaldoDistintoCero { get; set; } = true;
    /// <summary>
    /// Nullable bounds; null leaves that side of the balance range open.
    /// </summary>
    public decimal? SaldoDesde { get; set; }
    public decimal? SaldoHasta { get; set; }
    public bool Reales { get; set; } = true;
    /// <summary>
    /// Currency code 2 by default; it only has an effect when EnMonedaOpcional is true.
    /// </summary>
    public short MonedaOpcional { get; set; } = 2;
    public short Zona { get; set; }
    public short Vendedor { get; set; }
    public bool PorAtencion { get; set; }
    public int Localidad { get; set; }
    public short Categoria { get; set; }
    public short CentroCosto { get; set; }
    public short Actividad { get; set; }
    public short Sucursal { get; set; }
    /// <summary>
    /// Null dates leave the range open on that side.
    /// </summary>
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public bool Vencidos { get; set; }
    public bool PorFechaComprobante { get; set; }
    public bool EnMonedaOpcional { get; set; }
    public bool Presup { get; set; }
    /// <summary>
    /// Raw string passed through as is; its format is decided by the server.
    /// </summary>
    public string? ExcluSucu { get; set; }

    /// <summary>Ventana de días para los vencidos.</summary>
    public int DiasVence { get; set; }

    public bool ConMarca { get; set; }

    /// <summary>Selección manual de cuentas.</summary>
    public List<int>? Seleccion { get; set; }

    /// <summary>Filtros para mostrar en el informe, como pares clave-valor ("Desde", "01/01/2026").</summary>
    public List<KeyValuePair<string, string>> FiltrosAplicados { get; set; } = [];
}
