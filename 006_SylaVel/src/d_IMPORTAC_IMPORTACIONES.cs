/// <summary>
/// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: IMPORTACIONES.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
/// hasta que se carguen.
/// </summary>
public static class d_IMPORTAC_IMPORTACIONES
{
    public static readonly string CaptionDESCRI_;
    public static readonly string CaptionNOMBRE_;
    public static readonly string CaptionNUMERO_;
    public static readonly string CaptionSEPARA_;
    public static readonly string CaptionSISTEMA_;
    public static readonly string CaptionSQLFIN_;
    public static readonly string CaptionTIPREP_;
    public static readonly string CaptionTIPVAR_;
    public static readonly string CaptionULTIMP_;
    public static readonly string DESCRI_;
    public static readonly string DataTableName;
    public static readonly string FechaType;
    public static readonly string NOMBRE_;
    public static readonly string NUMERO_;
    public static readonly string NumeroType;
    public static readonly string SEPARA_;
    public static readonly string SISTEMA_;
    public static readonly string SQLFIN_;
    public static readonly string ShortType;
    public static readonly string StringType;
    public static readonly string TIPREP_;
    public static readonly string TIPVAR_;
    public static readonly string ULTIMP_;
}
