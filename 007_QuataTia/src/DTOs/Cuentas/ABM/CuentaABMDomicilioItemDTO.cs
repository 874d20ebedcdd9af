/*
 * One address of an account: street, number, floor, city, locality code and name, postal code, two
 * province codes, phone, transport and display flags. All text fields start as empty strings.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMDomicilioItemDTO
{
    /// <summary>
    /// AFIP_IdProvincia and CODPRO are two separate short province codes kept side by side.
    /// </summary>
    public short AFIP_IdProvincia { get; set; }
    public string BARRIO { get; set; } = string.Empty;
    public string CALLE { get; set; } = string.Empty;
    public string CIUDAD { get; set; } = string.Empty;
    public string CODPOS { get; set; } = string.Empty;
    public short CODPRO { get; set; }
    public int CUENTA { get; set; }
    public string DOMICI { get; set; } = string.Empty;
    public int LOCALI { get; set; }
    public string LOCALI_NOMBRE { get; set; } = string.Empty;
    public string METROS { get; set; } = string.Empty;
    public int MOSFAF { get; set; }
    public int MOSFAJ { get; set; }
    public string NOMBRE { get; set; } = string.Empty;
    public int NUMERO { get; set; }
    public string OBSERV { get; set; } = string.Empty;
    public string PISODTO { get; set; } = string.Empty;
    /// <summary>
    /// PRINCI is a string here but an int in CuentaAltaRapidaRequestDTO.
    /// </summary>
    public string PRINCI { get; set; } = string.Empty;
    public string TELEFO { get; set; } = string.Empty;
    /// <summary>
    /// TIPO2 is a byte here but an int in CuentaAltaRapidaRequestDTO, so a request value above 255
    /// does not fit this field.
    /// </summary>
    public byte TIPO2 { get; set; }
    public int TRANSP { get; set; }
}
