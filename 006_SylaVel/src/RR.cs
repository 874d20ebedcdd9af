/// <summary>
/// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/BEArchivosTransacc.cs, SylaVel/BEAsistente.cs, ZONAS_TV.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
/// hasta que se carguen.
/// </summary>
public static class RR
{
    public static readonly string CONAUD_;
    public static readonly string Control_De_Acumulados;
    public static readonly string Error_Obteniendo_contenido_archivo;
    public static readonly string Error_eliminando_archivos_conta;
    public static readonly string Inicio_P1_;
    public static readonly string Inicio_P2_;
    public static readonly string Inicio_P3_;
    public static readonly string Inicio_P4_;
    public static readonly string Inicio_P5_;
    public static readonly string Inicio_P6_;
    public static readonly string Inicio_P7_;
    public static readonly string Inicio_P8_;
    public static readonly string NOMBRE_;
    public static readonly string NUMERO_;
    public static readonly string NumTablaAutomatico;
    public static readonly string QArchViejo;
    public static readonly string QCanRegTiposArch;
    public static readonly string QEliminaArchivosAntiguos;
    public static readonly string QEliminaArchivosTransacVacios;
    public static readonly string QObtenerArchTr;
    public static readonly string System_Int16;
    public static readonly string System_Int32;
    public static readonly string System_String;
    public static readonly string TIPO_;
    public static readonly string ZONAS_TV;
    public static readonly string alfa;
    public static readonly string nada;
    public static readonly string pTipo_;
}
