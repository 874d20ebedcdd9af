/*
 * Full client account view with upper-case fields, where ACTIVIDESCRIP, LOCALIDESCRIP,
 * VENDEDESCRIP, ZONADESCRIP and BONIFIDESCRIP carry text next to their coded values. It also has a
 * blocked-orders flag with its message.
 */
namespace QuataTia.DTOs.Cuentas;

public class CuentaClienteDTO
{
    /// <summary>
    /// ACTIVI and ZONA are int? here but short? in CuentaABMDetalleDTO, so copying into the detail
    /// form needs a narrowing conversion.
    /// </summary>
    public int? ACTIVI { get; set; }
    public string ACTIVIDESCRIP { get; set; } = string.Empty;
    public DateTime? ACTIVO { get; set; }
    public decimal? ALIIBR { get; set; }
    public string BANCO { get; set; } = string.Empty;
    public string BARRIO { get; set; } = string.Empty;
    public decimal? BONIFI { get; set; }
    public string? BONIFIDESCRIP { get; set; }
    /// <summary>
    /// BOOLE1, BOOLE2, HABILI and NOPERC are short? here but bool? in CuentaABMDetalleDTO.
    /// </summary>
    public short? BOOLE1 { get; set; }
    public short? BOOLE2 { get; set; }
    public short? CATEGO { get; set; }
    public string CAUSA { get; set; } = string.Empty;
    public string CBU { get; set; } = string.Empty;
    public string CODPOS { get; set; } = string.Empty;
    public short? CONGAN { get; set; }
    /// <summary>
    /// CUENTA1 is the string counterpart of CUENTA in CuentaABMDetalleDTO; the names differ.
    /// </summary>
    public string CUENTA1 { get; set; } = string.Empty;
    public string CUIT { get; set; } = string.Empty;
    public string? DENOMI { get; set; }
    public string DOMICI { get; set; } = string.Empty;
    public string FAX { get; set; } = string.Empty;
    public DateTime? FECALT { get; set; }
    public DateTime? FECCAI { get; set; }
    public DateTime? FECHA1 { get; set; }
    public DateTime? FECHA2 { get; set; }
    public DateTime? FECNAC { get; set; }
    public short? HABILI { get; set; }
    public int? IDENTI { get; set; }
    public string INGBRU { get; set; } = string.Empty;
    public int? LOCALI { get; set; }
    public string LOCALIDESCRIP { get; set; } = string.Empty;
    public string MAIL { get; set; } = string.Empty;
    public short? MONEDA { get; set; }
    public string MOVIL { get; set; } = string.Empty;
    public string MSG_PEDIDOS_BLOQ { get; set; } = string.Empty;
    public string NOMBRE { get; set; } = string.Empty;
    public short? NOPERC { get; set; }
    public string NROCAI { get; set; } = string.Empty;
    public string NROPRO { get; set; } = string.Empty;
    public short? NUMER1 { get; set; }
    public short? NUMER2 { get; set; }
    /// <summary>
    /// NUMERO is nullable while NUMINT is not.
    /// </summary>
    public int? NUMERO { get; set; }
    public int NUMINT { get; set; }
    public string OBSERV { get; set; } = string.Empty;
    public string PASSWD { get; set; } = string.Empty;
    public string PATH { get; set; } = string.Empty;
    /// <summary>
    /// PEDIDOS_BLOQUEADOS is paired with MSG_PEDIDOS_BLOQ.
    /// </summary>
    public bool PEDIDOS_BLOQUEADOS { get; set; }
    public short PERMISO { get; set; }
    public short? REGGAN { get; set; }
    public short? REGIBR { get; set; }
    /// <summary>
    /// REGIVA is a non-nullable decimal, zero when unset, unlike the short REGIVA of the detail
    /// form.
    /// </summary>
    public decimal REGIVA { get; set; }
    public string REPRES { get; set; } = string.Empty;
    public string RESPON { get; set; } = string.Empty;
    public string TELEFO { get; set; } = string.Empty;
    public string TEXTO1 { get; set; } = string.Empty;
    public string TEXTO2 { get; set; } = string.Empty;
    public short TIPO { get; set; }
    public int? TRANSP { get; set; }
    /// <summary>
    /// VENDED is nullable here, but it is a plain short in CuentaABMDetalleDTO.
    /// </summary>
    public short? VENDED { get; set; }
    public string VENDEDESCRIP { get; set; } = string.Empty;
    public string WOOID { get; set; } = string.Empty;
    public string WWW { get; set; } = string.Empty;
    public int? ZONA { get; set; }
    public string ZONADESCRIP { get; set; } = string.Empty;
}
