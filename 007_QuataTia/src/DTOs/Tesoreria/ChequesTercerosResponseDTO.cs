/*
 * Shapes the data for the third-party cheque screen: filter catalogs (states, banks, cash boxes),
 * permission flags, the paged listing with per-currency totals, and the request and empty response
 * for deleting a cheque movement through PSL pr_elimmovcheq. Each listed ChequeTerceroItemDTO
 * carries Numint, Asient, Reglon and Numest, the four values the delete request needs. The
 * response types inherit ResponseModelDTO.
 */
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class ChequesTercerosCatalogosDTO
{
    public List<FiltroOpcionDTO> Estados { get; set; } = [];

    public List<BancoItemDTO> Bancos { get; set; } = [];

    public List<CajaOpcionDTO> Cajas { get; set; } = [];
}

public class ChequesTercerosPermisosDTO
{
    public bool ContaPresu { get; set; }

    public bool PermisoContaPresu { get; set; }

    public bool Depositar { get; set; }

    public bool AnularDeposito { get; set; }

    public bool Modificar { get; set; }

    public bool EliminarMovimiento { get; set; }

    public bool Rechazar { get; set; }

    public bool Canjear { get; set; }
}

/// <summary>Request for PSL pr_elimmovcheq.</summary>
public class EliminarMovimientoChequeRequestDTO
{
    public int Numint { get; set; }

    public int Asient { get; set; }

    public short Reglon { get; set; }

    public short Numest { get; set; }
}

/// <summary>Response for PSL pr_elimmovcheq (Fecodi only — no data set).</summary>
public class EliminarMovimientoChequeResponseDTO : ResponseModelDTO
{
}

/// <summary>
/// Numero is a short, like the NumBan and Banco bank codes used in the other cheque DTOs.
/// </summary>
public class BancoItemDTO
{
    public short Numero { get; set; }

    public string Nombre { get; set; } = string.Empty;
}

/// <summary>
/// The paging values are only carried here; nothing in this class ties TotalPaginas to TotalCount
/// and PageSize.
/// </summary>
public class ChequesTercerosResponseDTO : ResponseModelDTO
{
    public decimal MontoTotal { get; set; }

    public List<ChequesTercerosTotalMonedaDTO> TotalesPorMoneda { get; set; } = [];

    public int TotalCount { get; set; }

    public int Pagina { get; set; }

    public int PageSize { get; set; }

    public int TotalPaginas { get; set; }

    public List<ChequeTerceroItemDTO> Items { get; set; } = [];
}

public class ChequesTercerosTotalMonedaDTO
{
    public short Moneda { get; set; }

    public string? Nommon { get; set; }

    public decimal Monori { get; set; }
}

public class ChequeTerceroItemDTO
{
    public int Numint { get; set; }

    public short Banco { get; set; }

    public string? Nomban { get; set; }

    public int Numero { get; set; }

    public DateTime Fecha { get; set; }

    /// <summary>
    /// This is nullable here but required in CanjeChequeNuevoLineaDTO.Fecven, so a listed row may
    /// have no due date.
    /// </summary>
    public DateTime? Fecven { get; set; }

    public decimal Monto { get; set; }

    public short Moneda { get; set; }

    public string? Nommon { get; set; }

    public decimal? Tasa { get; set; }

    public string? Titula { get; set; }

    public short Numest { get; set; }

    public string? Estado { get; set; }

    public int Asient { get; set; }

    public short Reglon { get; set; }

    public DateTime? Fecest { get; set; }

    public short Espres { get; set; }

    /// <summary>
    /// Noalao, Tercer and Docume are short flags here but bool in CanjeChequeNuevoLineaDTO, so
    /// copying them across needs a conversion.
    /// </summary>
    public short Noalao { get; set; }

    public string? Nomcaj { get; set; }

    public int Nromov { get; set; }

    public short Tercer { get; set; }

    public string? Cuenta { get; set; }

    public short Docume { get; set; }

    public short E_Cheq { get; set; }

    public short Numcaj { get; set; }

    public string? Destin { get; set; }

    public decimal Monori { get; set; }
}
