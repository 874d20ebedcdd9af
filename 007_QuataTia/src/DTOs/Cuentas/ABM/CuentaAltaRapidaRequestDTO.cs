/*
 * Quick account creation request that carries the account fields, one address (CALLE, NUMERO,
 * PISODTO, METROS, CIUDAD, CODPRO, AFIP_IdProvincia, TIPO2, PRINCI) and one contact person
 * (NOMAPEPER, TELEPER, EMAILPER, TIPREFPER) in a single flat object.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaAltaRapidaRequestDTO
{
    public int AFIP_IdProvincia { get; set; }
    public short Activi { get; set; }
    /// <summary>
    /// AliIbr is an int here but a nullable decimal ALIIBR in CuentaABMDetalleDTO, so a fractional
    /// rate cannot pass through this request.
    /// </summary>
    public int AliIbr { get; set; }
    public string? CALLE { get; set; }
    public string? CIUDAD { get; set; }
    public short CODPRO { get; set; }
    public short Catego { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string CodPos { get; set; } = string.Empty;
    public short ConGan { get; set; }
    public string Cuit { get; set; } = string.Empty;
    public string Denomi { get; set; } = string.Empty;
    public string Domici { get; set; } = string.Empty;
    /// <summary>
    /// DuplicarCuit sits alongside the PuedeDuplicarCuit permission in CuentaAltaRapidaDatosDTO.
    /// </summary>
    public bool DuplicarCuit { get; set; }
    public string EMAIL { get; set; } = string.Empty;
    public string EMAILPER { get; set; } = string.Empty;
    public short Identi { get; set; }
    public string IngBru { get; set; } = string.Empty;
    public decimal LimCta { get; set; }
    public int Locali { get; set; }
    public string? METROS { get; set; }
    public string Mail { get; set; } = string.Empty;
    public string Movil { get; set; } = string.Empty;
    public string? NOMAPEPER { get; set; }
    /// <summary>
    /// NUMERO is a nullable string next to the address fields, unlike the int NUMERO of the account
    /// types.
    /// </summary>
    public string? NUMERO { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Observ { get; set; } = string.Empty;
    public string? PISODTO { get; set; }
    /// <summary>
    /// PRINCI is an int and TIPO2 an int here, while CuentaABMDomicilioItemDTO types them string
    /// and byte.
    /// </summary>
    public int PRINCI { get; set; }
    public string RAZESO { get; set; } = string.Empty;
    public short RegGan { get; set; }
    public short RegIbr { get; set; }
    public short RegIva { get; set; }
    public string TELEPER { get; set; } = string.Empty;
    public int TIPO2 { get; set; }
    public string TIPREFPER { get; set; } = string.Empty;
    public string Telefo { get; set; } = string.Empty;
    public short Tipo { get; set; }
    public short Vended { get; set; }
    public short Zona { get; set; }
}
