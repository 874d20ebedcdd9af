/// <summary>
/// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: IMPL_PIEZAS.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
/// hasta que se carguen.
/// </summary>
public static class d_IMPL_PIEZAS
{
    public static readonly string BASE_;
    public static readonly string BoolType;
    public static readonly string CaptionBASE_;
    public static readonly string CaptionESTADO_;
    public static readonly string CaptionFECHA_;
    public static readonly string CaptionIMPLEM_;
    public static readonly string CaptionLLEVA_;
    public static readonly string CaptionORIGEN_;
    public static readonly string CaptionPIEZA_;
    public static readonly string CaptionPRUEBAFEC_;
    public static readonly string CaptionPRUEBA_;
    public static readonly string CaptionUSUARI_;
    public static readonly string DataTableName;
    public static readonly string ESTADO_;
    public static readonly string FECHA_;
    public static readonly string FechaType;
    public static readonly string IMPLEM_;
    public static readonly string LLEVA_;
    public static readonly string NUMERO_;
    public static readonly string NumeroType;
    public static readonly string ORIGEN_;
    public static readonly string PIEZA_;
    public static readonly string PRUEBAFEC_;
    public static readonly string PRUEBA_;
    public static readonly string Relations;
    public static readonly string ShortType;
    public static readonly string StringType;
    public static readonly string USUARI_;
}
