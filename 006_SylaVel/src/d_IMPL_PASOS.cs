/// <summary>
/// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: IMPL_PASOS.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
/// hasta que se carguen.
/// </summary>
public static class d_IMPL_PASOS
{
    public static readonly string CaptionDESDE_;
    public static readonly string CaptionESTADO_;
    public static readonly string CaptionHASTA_;
    public static readonly string CaptionIMPLEM_;
    public static readonly string CaptionPASO_;
    public static readonly string DESDE_;
    public static readonly string DataTableName;
    public static readonly string ESTADO_;
    public static readonly string FechaType;
    public static readonly string HASTA_;
    public static readonly string IMPLEM_;
    public static readonly string NUMERO_;
    public static readonly string NumeroType;
    public static readonly string PASO_;
    public static readonly string Relations;
    public static readonly string ShortType;
    public static readonly string StringType;
}
