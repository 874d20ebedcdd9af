namespace QuataTia.DTOs.Cuentas;

/// <summary>
/// Combos y permisos para la pantalla Consulta de Cta. Cte: deja armar la consulta a saldos
/// o a pendientes, buscar y exportar sin pedir nada más.
/// </summary>
public class ConsultaCtaCteConfigDTO
{
    /// <summary>
    /// Lookup lists for the combos. An empty list leaves that combo with no choices; it is not an
    /// error.
    /// </summary>
    public List<MovimientosCtaCteLookupDTO> TiposCuenta { get; set; } = [];
    public List<short> TiposDeudores { get; set; } = [];
    public List<MovimientosCtaCteLookupDTO> Zonas { get; set; } = [];
    public List<MovimientosCtaCteLookupDTO> Vendedores { get; set; } = [];
    public List<MovimientosCtaCteLookupDTO> Categorias { get; set; } = [];
    public List<MovimientosCtaCteLookupDTO> CentrosCosto { get; set; } = [];
    public List<MovimientosCtaCteLookupDTO> Actividades { get; set; } = [];
    public List<MovimientosCtaCteLookupDTO> Sucursales { get; set; } = [];
    public List<MovimientosCtaCteLookupDTO> Localidades { get; set; } = [];
    /// <summary>
    /// Default label for the optional currency, in place until the server sends its own name.
    /// </summary>
    public bool ContaPresu { get; set; }
    public bool PuedeCambiarSucursal { get; set; }
    public short SucursalUsuario { get; set; }
    public string NombreMonedaOpcional { get; set; } = "Dolares";

    /// <summary>
    /// Voucher codes for collections and payments, as the server sends them; the client does not
    /// parse them.
    /// </summary>
    public string ComCobroR { get; set; } = string.Empty;
    public string ComCobroP { get; set; } = string.Empty;
    public string ComPagoR { get; set; } = string.Empty;
    public string ComPagoP { get; set; } = string.Empty;
}
