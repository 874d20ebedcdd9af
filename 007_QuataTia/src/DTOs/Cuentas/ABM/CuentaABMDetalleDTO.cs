/*
 * Holds one account record for the create and edit form, with upper-case field names. Nullable
 * types mark values that may be absent, and every string field starts as an empty string, so an
 * unset text value reads as empty rather than null.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMDetalleDTO
{
    public short? ACTIVI { get; set; }
    public DateTime? ACTIVO { get; set; }
    public decimal? ALIIBR { get; set; }
    public string BANCO { get; set; } = string.Empty;
    public string BARRIO { get; set; } = string.Empty;
    /// <summary>
    /// BOOLE1, BOOLE2, HABILI and NOPERC are nullable bools here, while CuentaClienteDTO types the
    /// same names as short?, so copying between the two needs an explicit conversion.
    /// </summary>
    public bool? BOOLE1 { get; set; }
    public bool? BOOLE2 { get; set; }
    public short? CATEGO { get; set; }
    public string CAUSA { get; set; } = string.Empty;
    public string CBU { get; set; } = string.Empty;
    public string CODPOS { get; set; } = string.Empty;
    public short? CONGAN { get; set; }
    public decimal? COSTOFLETE { get; set; }
    public string CUENTA { get; set; } = string.Empty;
    /// <summary>
    /// A plain bool that defaults to false, unlike the nullable flags around it.
    /// </summary>
    public bool CUENTA_LEGACY_CREATE { get; set; }
    public string CUIT { get; set; } = string.Empty;
    public string DENOMI { get; set; } = string.Empty;
    public string DOMICI { get; set; } = string.Empty;
    /// <summary>
    /// Domicilios and Personas are single strings, not typed lists, so any address or person
    /// collection they hold must be parsed by whoever reads them.
    /// </summary>
    public string Domicilios { get; set; } = string.Empty;
    public int EDAD { get; set; }
    public string EMAIL { get; set; } = string.Empty;
    public string FAX { get; set; } = string.Empty;
    public DateTime? FECALT { get; set; }
    public DateTime? FECCAI { get; set; }
    public DateTime? FECHA1 { get; set; }
    public DateTime? FECHA2 { get; set; }
    public DateTime? FECNAC { get; set; }
    public bool? HABILI { get; set; }
    public int IDDOC { get; set; }
    public int? IDENTI { get; set; }
    public int? IDTIPOPERSONA { get; set; }
    public string INGBRU { get; set; } = string.Empty;
    public decimal? LIMCTA { get; set; }
    public int? LOCALI { get; set; }
    /// <summary>
    /// LOCALI_NOMBRE, LOCENT_NOMBRE, LOCENT_LOCALI_NOM, TRANSP_NOMBRE and VENDED_NOMBRE carry
    /// display text next to their numeric codes; the codes and the text are separate fields, and
    /// nothing here keeps them in step.
    /// </summary>
    public string LOCALI_NOMBRE { get; set; } = string.Empty;
    public int? LOCENT { get; set; }
    public int LOCENT_CUENTA { get; set; }
    public string LOCENT_LOCALI_NOM { get; set; } = string.Empty;
    public string LOCENT_NOMBRE { get; set; } = string.Empty;
    public string MAIL { get; set; } = string.Empty;
    public decimal? MINIMOCOMPRA { get; set; }
    public short? MONEDA { get; set; }
    public decimal? MONTO1 { get; set; }
    public decimal? MONTO2 { get; set; }
    public string MOVIL { get; set; } = string.Empty;
    public string NOMBRE { get; set; } = string.Empty;
    public bool? NOPERC { get; set; }
    public string NROCAI { get; set; } = string.Empty;
    public string NROPRO { get; set; } = string.Empty;
    public string NUMDOCWEB { get; set; } = string.Empty;
    public short? NUMER1 { get; set; }
    public short? NUMER2 { get; set; }
    /// <summary>
    /// NUMERO and NUMINT are both non-nullable ints here, while CuentaClienteDTO makes NUMERO
    /// nullable.
    /// </summary>
    public int NUMERO { get; set; }
    public int NUMINT { get; set; }
    public string OBSERV { get; set; } = string.Empty;
    public string PASSWD { get; set; } = string.Empty;
    public short PERMISO { get; set; }
    public string Personas { get; set; } = string.Empty;
    public string RAZESO { get; set; } = string.Empty;
    public short? REGGAN { get; set; }
    public short? REGIBR { get; set; }
    /// <summary>
    /// REGIVA is a non-nullable short here but a decimal in CuentaClienteDTO and
    /// CuentaAltaRapidaDatosDTO, so values moving between them need a conversion.
    /// </summary>
    public short REGIVA { get; set; }
    public string REPRES { get; set; } = string.Empty;
    public string RESPON { get; set; } = string.Empty;
    public string TELEFO { get; set; } = string.Empty;
    public string TEXTO1 { get; set; } = string.Empty;
    public string TEXTO2 { get; set; } = string.Empty;
    public short TIPO { get; set; }
    public int? TRANSP { get; set; }
    public string TRANSP_NOMBRE { get; set; } = string.Empty;
    /// <summary>
    /// VENDED is a non-nullable short here, zero when unset, whereas CuentaClienteDTO types it
    /// short?.
    /// </summary>
    public short VENDED { get; set; }
    public string VENDED_NOMBRE { get; set; } = string.Empty;
    public string WWW { get; set; } = string.Empty;
    public short? ZONA { get; set; }
}
