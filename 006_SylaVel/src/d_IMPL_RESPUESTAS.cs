/// <summary>
/// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: IMPL_RESPUESTAS.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
/// hasta que se carguen.
/// </summary>
public static class d_IMPL_RESPUESTAS
{
    public static readonly string APLICADA_;
    public static readonly string APLICFEC_;
    public static readonly string BoolType;
    public static readonly string CONFIRMADA_;
    public static readonly string CaptionAPLICADA_;
    public static readonly string CaptionAPLICFEC_;
    public static readonly string CaptionCONFIRMADA_;
    public static readonly string CaptionFECHA_;
    public static readonly string CaptionIMPLEM_;
    public static readonly string CaptionORIGEN_;
    public static readonly string CaptionPREGUNTA_;
    public static readonly string CaptionRESPUESTA_;
    public static readonly string CaptionUSUARI_;
    public static readonly string DataTableName;
    public static readonly string FECHA_;
    public static readonly string FechaType;
    public static readonly string IMPLEM_;
    public static readonly string NUMERO_;
    public static readonly string NumeroType;
    public static readonly string ORIGEN_;
    public static readonly string PREGUNTA_;
    public static readonly string RESPUESTA_;
    public static readonly string Relations;
    public static readonly string ShortType;
    public static readonly string StringType;
    public static readonly string USUARI_;
}
