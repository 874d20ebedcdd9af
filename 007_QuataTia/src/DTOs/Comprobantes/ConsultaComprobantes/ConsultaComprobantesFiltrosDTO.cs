/*
 * The filter set for the comprobante query: ranges (dates, hours, ejercicios, account numbers,
 * registrations), optional lookup ids, payment-medium flags, free text and paging. Nullable
 * members are optional filters. Non-nullable ones always carry a value, which is zero, false or
 * empty by default. Pagina and PageSize match the fields of the same names in
 * ConsultaComprobantesResponseDTO.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobantesFiltrosDTO
{
    public int? Actividad { get; set; }
    public short Aplicaciones { get; set; }
    public string Articulo { get; set; } = string.Empty;
    public string? Boca { get; set; }
    public int? Categoria { get; set; }
    public int? CentroCosto { get; set; }
    public int? Chofer { get; set; }
    /// <summary>
    /// Compro and Compros are separate strings, both empty by default.
    /// </summary>
    public string Compro { get; set; } = string.Empty;
    public string Compros { get; set; } = string.Empty;
    /// <summary>
    /// The Con* flags are independent booleans, all false by default.
    /// </summary>
    public bool ConCheque { get; set; }
    public bool ConDescuento { get; set; }
    public bool ConEfectivo { get; set; }
    public bool ConTarjeta { get; set; }
    public bool ConTransferencia { get; set; }
    public int? Cuenta { get; set; }
    public int EjercicioIdDesde { get; set; }
    public int EjercicioIdHasta { get; set; }
    public int? Estado { get; set; }
    public string? ExcluSucu { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public DateTime? FechaIngreso { get; set; }
    public bool FiltraTitular { get; set; }
    public short FiltroCae { get; set; }
    public string? FiltroCom { get; set; }
    public int? FormaPago { get; set; }
    /// <summary>
    /// HoraDesde and HoraHasta are TimeSpan values, kept apart from the FechaDesde/FechaHasta
    /// dates.
    /// </summary>
    public TimeSpan? HoraDesde { get; set; }
    public TimeSpan? HoraHasta { get; set; }
    public string? Letra { get; set; }
    public int? Moneda { get; set; }
    public int? NumAsiento { get; set; }
    public string NumDespacho { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public int NumeroCtacteDesde { get; set; }
    public int NumeroCtacteHasta { get; set; }
    public string NumeroCuentaDesde { get; set; } = string.Empty;
    public string NumeroCuentaHasta { get; set; } = string.Empty;
    public int NumeroRegistroDesde { get; set; }
    public int NumeroRegistroHasta { get; set; }
    public string? Obsolmedorn { get; set; }
    /// <summary>
    /// Both default to zero, so a caller must set them explicitly.
    /// </summary>
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public int? Provincia { get; set; }
    public int Registracion { get; set; }
    public short Saldos { get; set; }
    public string SearchText { get; set; } = string.Empty;
    public int? Sucursal { get; set; }
    public short TablaGrupo { get; set; }
    public short? TipoCom { get; set; }
    public short TipoFecha { get; set; }
    public int? Transporte { get; set; }
    public int? UnidadNegocio { get; set; }
    public int? Vehiculo { get; set; }
    public int? Vendedor { get; set; }
}
