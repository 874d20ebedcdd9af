/*
 * Top-level payload for saving a voucher: a Cabecera, its Lineas, applications, card coupons,
 * transfers and PercepcionesInformadas, together with flags such as SoloControlar and Contro and
 * an IdempotencyKey. It holds data only and validates nothing. Collections start empty, so an
 * omitted list is empty rather than null.
 */
using QuataTia.DTOs.CobrosPagos;

namespace QuataTia.DTOs.ComprobantesCon;

public class GrabarVenComRequest
{
    public List<VenComAplicacionDTO> Aplicaciones { get; set; } = new();
    public List<string>? AvisosConfirmados { get; set; }
    /// <summary>
    /// Cabecera and PercepcionesInformadas have no initializer, so they are null until assigned,
    /// even though neither is marked nullable.
    /// </summary>
    public GrabarVenComCabeceraDTO Cabecera { get; set; }
    public string Clave { get; set; } = string.Empty;
    /// <summary>
    /// ClavesAutorizacion starts null. Its read-only dictionary type lets consumers look keys up
    /// but not add them through this reference.
    /// </summary>
    public IReadOnlyDictionary<string, string>? ClavesAutorizacion { get; set; }
    public string CodigoComprobante { get; set; } = string.Empty;
    public string Comen1 { get; set; } = string.Empty;
    public string Compro { get; set; } = string.Empty;
    public string Condo { get; set; } = string.Empty;
    public bool Contro { get; set; }
    public int Cuenta { get; set; }
    /// <summary>
    /// CuponesTarjeta is declared nullable but starts as an empty list, so null appears only when
    /// it is assigned explicitly.
    /// </summary>
    public List<CuponTarjetaLineaDTO>? CuponesTarjeta { get; set; } = new();
    /// <summary>
    /// DiscriminaIva is a string here, while GrabarVenComLineaDTO carries bool fields with the same
    /// and similar names.
    /// </summary>
    public string DiscriminaIva { get; set; } = string.Empty;
    public bool Estado { get; set; }
    public DateTime Fecha { get; set; }
    public string FormaDePago { get; set; } = string.Empty;
    /// <summary>
    /// IdempotencyKey starts empty, so a request that never sets it carries an empty key rather
    /// than null.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public decimal ImporteAsociado { get; set; }
    public List<GrabarVenComLineaDTO> Lineas { get; set; } = new();
    public string Observa { get; set; } = string.Empty;
    public PercepcionesInformadasDTO PercepcionesInformadas { get; set; }
    public string Renglones { get; set; } = string.Empty;
    public bool SoloControlar { get; set; }
    public int Talonario { get; set; }
    public string Tiecob { get; set; } = string.Empty;
    public string Tiency { get; set; } = string.Empty;
    public List<TransferenciaLineaDTO> Transferencias { get; set; } = new();
    /// <summary>
    /// Vendedor is a nullable short, so an unset value (null) stays distinct from zero.
    /// </summary>
    public short? Vendedor { get; set; }
}
