/// <summary>
/// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: IMPLEMENTACIONES.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
/// hasta que se carguen.
/// </summary>
public static class d_IMPL_IMPLEMENTACIONES
{
    public static readonly string ALIAS_;
    public static readonly string CONTACTO_;
    public static readonly string CUENTA_;
    public static readonly string CUIT_;
    public static readonly string CaptionALIAS_;
    public static readonly string CaptionCONTACTO_;
    public static readonly string CaptionCUENTA_;
    public static readonly string CaptionESTADO_;
    public static readonly string CaptionFECALTA_;
    public static readonly string CaptionFECSALIDA_;
    public static readonly string CaptionIMPLEMENTADOR_;
    public static readonly string CaptionMOTOR_;
    public static readonly string CaptionNOMBRE_;
    public static readonly string CaptionNUMERO_;
    public static readonly string CaptionORIGEN_;
    public static readonly string CaptionPEDIDO_;
    public static readonly string CaptionPLANTILLA_;
    public static readonly string CaptionSUBPLANTILLA_;
    public static readonly string CaptionTICKET_;
    public static readonly string CaptionTIPOPLAN_;
    public static readonly string CaptionUSUARI_;
    public static readonly string DataTableName;
    public static readonly string ESTADO_;
    public static readonly string FECALTA_;
    public static readonly string FECSALIDA_;
    public static readonly string FechaType;
    public static readonly string IMPLEMENTADOR_;
    public static readonly string MOTOR_;
    public static readonly string NOMBRE_;
    public static readonly string NUMERO_;
    public static readonly string NumeroType;
    public static readonly string ORIGEN_;
    public static readonly string PEDIDO_;
    public static readonly string PLANTILLA_;
    public static readonly string SUBPLANTILLA_;
    public static readonly string ShortType;
    public static readonly string StringType;
    public static readonly string TICKET_;
    public static readonly string TIPOPLAN_;
    public static readonly string USUARI_;
}
