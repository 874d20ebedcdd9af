namespace QuataTia.DTOs.Cuentas;

public class CuentaClienteDTO
{
    public int? ACTIVI { get; set; }
    public string ACTIVIDESCRIP { get; set; } = string.Empty;
    public string ACTIVO { get; set; } = string.Empty;
    public string ALIIBR { get; set; } = string.Empty;
    public string BANCO { get; set; } = string.Empty;
    public string BARRIO { get; set; } = string.Empty;
    public decimal? BONIFI { get; set; }
    public decimal BONIFIDESCRIP { get; set; }
    public string BOOLE1 { get; set; } = string.Empty;
    public string BOOLE2 { get; set; } = string.Empty;
    public string CATEGO { get; set; } = string.Empty;
    public string CAUSA { get; set; } = string.Empty;
    public string CBU { get; set; } = string.Empty;
    public string CODPOS { get; set; } = string.Empty;
    public string CONGAN { get; set; } = string.Empty;
    public string CUENTA1 { get; set; } = string.Empty;
    public string CUIT { get; set; } = string.Empty;
    public string? DENOMI { get; set; }
    public string DOMICI { get; set; } = string.Empty;
    public string FAX { get; set; } = string.Empty;
    public string FECALT { get; set; } = string.Empty;
    public string FECCAI { get; set; } = string.Empty;
    public string FECHA1 { get; set; } = string.Empty;
    public string FECHA2 { get; set; } = string.Empty;
    public string FECNAC { get; set; } = string.Empty;
    public string HABILI { get; set; } = string.Empty;
    public string IDENTI { get; set; } = string.Empty;
    public string INGBRU { get; set; } = string.Empty;
    public string? LOCALI { get; set; }
    public string LOCALIDESCRIP { get; set; } = string.Empty;
    public string MAIL { get; set; } = string.Empty;
    public string MONEDA { get; set; } = string.Empty;
    public string MOVIL { get; set; } = string.Empty;
    public string MSG_PEDIDOS_BLOQ { get; set; } = string.Empty;
    public string NOMBRE { get; set; } = string.Empty;
    public string NOPERC { get; set; } = string.Empty;
    public string NROCAI { get; set; } = string.Empty;
    public string NROPRO { get; set; } = string.Empty;
    public string NUMER1 { get; set; } = string.Empty;
    public string NUMER2 { get; set; } = string.Empty;
    public string NUMERO { get; set; } = string.Empty;
    public int NUMINT { get; set; }
    public string OBSERV { get; set; } = string.Empty;
    public string PASSWD { get; set; } = string.Empty;
    public string PATH { get; set; } = string.Empty;
    public bool PEDIDOS_BLOQUEADOS { get; set; }
    public string PERMISO { get; set; } = string.Empty;
    public string REGGAN { get; set; } = string.Empty;
    public string REGIBR { get; set; } = string.Empty;
    public decimal REGIVA { get; set; }
    public string REPRES { get; set; } = string.Empty;
    public string RESPON { get; set; } = string.Empty;
    public string TELEFO { get; set; } = string.Empty;
    public string TEXTO1 { get; set; } = string.Empty;
    public string TEXTO2 { get; set; } = string.Empty;
    public short TIPO { get; set; }
    public string TRANSP { get; set; } = string.Empty;
    public short VENDED { get; set; }
    public string VENDEDESCRIP { get; set; } = string.Empty;
    public string WOOID { get; set; } = string.Empty;
    public string WWW { get; set; } = string.Empty;
    public int? ZONA { get; set; }
    public string ZONADESCRIP { get; set; } = string.Empty;
}
