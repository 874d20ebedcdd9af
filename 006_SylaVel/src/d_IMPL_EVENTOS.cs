/// <summary>
/// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: IMPL_EVENTOS.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
/// hasta que se carguen.
/// </summary>
public static class d_IMPL_EVENTOS
{
    public static readonly string CaptionDETALLE_;
    public static readonly string CaptionFECHA_;
    public static readonly string CaptionIMPLEM_;
    public static readonly string CaptionNUMERO_;
    public static readonly string CaptionTIPO_;
    public static readonly string CaptionUSUARI_;
    public static readonly string DETALLE_;
    public static readonly string DataTableName;
    public static readonly string FECHA_;
    public static readonly string FechaType;
    public static readonly string IMPLEM_;
    public static readonly string NUMERO_;
    public static readonly string NumeroType;
    public static readonly string Relations;
    public static readonly string ShortType;
    public static readonly string StringType;
    public static readonly string TIPO_;
    public static readonly string USUARI_;
}
