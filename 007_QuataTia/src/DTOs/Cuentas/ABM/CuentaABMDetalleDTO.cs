namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMDetalleDTO
{
    public int ACTIVI { get; set; }
    public string ACTIVO { get; set; } = string.Empty;
    public int ALIIBR { get; set; }
    public string BANCO { get; set; } = string.Empty;
    public string BARRIO { get; set; } = string.Empty;
    public string BOOLE1 { get; set; } = string.Empty;
    public string BOOLE2 { get; set; } = string.Empty;
    public int CATEGO { get; set; }
    public string CAUSA { get; set; } = string.Empty;
    public string CBU { get; set; } = string.Empty;
    public string CODPOS { get; set; } = string.Empty;
    public int CONGAN { get; set; }
    public decimal COSTOFLETE { get; set; }
    public string CUENTA { get; set; } = string.Empty;
    public bool CUENTA_LEGACY_CREATE { get; set; }
    public string CUIT { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public string DENOMI { get; set; } = string.Empty;
    public string DOMICI { get; set; } = string.Empty;
    public string Domicilios { get; set; } = string.Empty;
    public int EDAD { get; set; }
    public string EMAIL { get; set; } = string.Empty;
    public string FAX { get; set; } = string.Empty;
    public DateTime FECALT { get; set; }
    public string FECCAI { get; set; } = string.Empty;
    public string FECHA1 { get; set; } = string.Empty;
    public string FECHA2 { get; set; } = string.Empty;
    public DateTime? FECNAC { get; set; }
    public bool HABILI { get; set; }
    public int IDDOC { get; set; }
    public int IDENTI { get; set; }
    public int? IDTIPOPERSONA { get; set; }
    public string INGBRU { get; set; } = string.Empty;
    public decimal? LIMCTA { get; set; }
    public int LOCALI { get; set; }
    public string LOCALI_NOMBRE { get; set; } = string.Empty;
    public int? LOCENT { get; set; }
    public string LOCENT_CUENTA { get; set; } = string.Empty;
    public string LOCENT_LOCALI_NOM { get; set; } = string.Empty;
    public string LOCENT_NOMBRE { get; set; } = string.Empty;
    public string MAIL { get; set; } = string.Empty;
    public string MINIMOCOMPRA { get; set; } = string.Empty;
    public int MONEDA { get; set; }
    public decimal MONTO1 { get; set; }
    public decimal MONTO2 { get; set; }
    public string MOVIL { get; set; } = string.Empty;
    public string NOMBRE { get; set; } = string.Empty;
    public string NOPERC { get; set; } = string.Empty;
    public string NROCAI { get; set; } = string.Empty;
    public string NROPRO { get; set; } = string.Empty;
    public string NUMDOCWEB { get; set; } = string.Empty;
    public int? NUMER1 { get; set; }
    public int? NUMER2 { get; set; }
    public int NUMERO { get; set; }
    public int NUMINT { get; set; }
    public int Numero { get; set; }
    public string OBSERV { get; set; } = string.Empty;
    public string PASSWD { get; set; } = string.Empty;
    public int PERMISO { get; set; }
    public string Personas { get; set; } = string.Empty;
    public string RAZESO { get; set; } = string.Empty;
    public int REGGAN { get; set; }
    public int REGIBR { get; set; }
    public short REGIVA { get; set; }
    public string REPRES { get; set; } = string.Empty;
    public string RESPON { get; set; } = string.Empty;
    public string TELEFO { get; set; } = string.Empty;
    public string TEXTO1 { get; set; } = string.Empty;
    public string TEXTO2 { get; set; } = string.Empty;
    public short TIPO { get; set; }
    public string TRANSP { get; set; } = string.Empty;
    public string TRANSP_NOMBRE { get; set; } = string.Empty;
    public int VENDED { get; set; }
    public string VENDED_NOMBRE { get; set; } = string.Empty;
    public string WWW { get; set; } = string.Empty;
    public int ZONA { get; set; }
}
