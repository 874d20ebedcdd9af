namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Tipos de visual que puede llevar una página del tablero.
/// </summary>
public static class TableroVisualTipos
{
    /// <summary>
    /// Codes are lowercase and Nombre matches them exactly: 'kpi' shows as 'KPI', but 'KPI' falls
    /// to the default arm and comes back unchanged.
    /// </summary>
    public const string Kpi = "kpi";
    public const string Medidor = "medidor";
    public const string Lineas = "lineas";
    public const string Area = "area";
    public const string Columnas = "columnas";
    public const string Barras = "barras";
    public const string Apiladas = "apiladas";
    /// <summary>
    /// A separate code from 'apiladas', shown by Nombre as 'Apiladas 100 %'.
    /// </summary>
    public const string Apiladas100 = "apiladas100";
    public const string Ranking = "ranking";
    public const string Embudo = "embudo";
    public const string Cascada = "cascada";
    public const string Dona = "dona";
    public const string Arbol = "arbol";
    public const string Calor = "calor";
    public const string Dispersion = "dispersion";
    public const string Tabla = "tabla";
    public const string Matriz = "matriz";
    /// <summary>
    /// 'mapa' is in PorEje, while 'arbol' and 'calor', labelled 'Mapa de árbol' and 'Mapa de
    /// calor', are not.
    /// </summary>
    public const string Mapa = "mapa";
    public const string Descomposicion = "descomposicion";
    public const string Texto = "texto";
    public const string Segmentador = "segmentador";

    /// <summary>
    /// Nombre para mostrar del tipo; si no lo conocemos devolvemos el código tal cual.
    /// </summary>
    public static string Nombre(string tipo) => tipo switch
    {
        Kpi => "KPI",
        Medidor => "Medidor de meta",
        Lineas => "Líneas",
        Area => "Área",
        Columnas => "Columnas",
        Barras => "Barras",
        Apiladas => "Apiladas",
        Apiladas100 => "Apiladas 100 %",
        Ranking => "Ranking",
        Embudo => "Embudo",
        Cascada => "Cascada",
        Dona => "Dona",
        Arbol => "Mapa de árbol",
        Calor => "Mapa de calor",
        Dispersion => "Dispersión",
        Tabla => "Tabla",
        Matriz => "Matriz",
        Mapa => "Mapa",
        Descomposicion => "Descomposición",
        Texto => "Texto",
        Segmentador => "Segmentador",
        _ => tipo
    };

    /// <summary>
    /// Lists all 21 visual codes in declaration order; eleven of them also appear in PorEje, and
    /// the rest, such as Kpi, Tabla and Texto, do not.
    /// </summary>
    public static readonly IReadOnlyList<string> Todos =
    [
        Kpi, Medidor, Lineas, Area, Columnas, Barras, Apiladas, Apiladas100, Ranking, Embudo,
        Cascada, Dona, Arbol, Calor, Dispersion, Tabla, Matriz, Mapa, Descomposicion, Texto,
        Segmentador
    ];

    /// <summary>
    /// Visuales que se dibujan sobre un eje de categorías.
    /// </summary>
    public static readonly IReadOnlySet<string> PorEje = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Lineas, Area, Columnas, Barras, Apiladas, Apiladas100, Ranking, Embudo, Dona, Mapa, Cascada
    };
}

public static class TableroAgregados
{
    public const string Suma = "suma";
    public const string Promedio = "promedio";
    /// <summary>
    /// Minimum and maximum use the short codes 'min' and 'max' rather than their member names, so
    /// compare against these constants.
    /// </summary>
    public const string Minimo = "min";
    public const string Maximo = "max";
    public const string Cuenta = "cuenta";
    public const string Distintos = "distintos";

    public static readonly IReadOnlyList<string> Todos = [Suma, Promedio, Minimo, Maximo, Cuenta, Distintos];
}

/// <summary>
/// Number format codes with no Nombre helper, so no display label is derived here.
/// </summary>
public static class TableroFormatos
{
    public const string Pesos = "pesos";
    public const string Numero = "numero";
    public const string Entero = "entero";
    public const string Porcentaje = "porcentaje";
    /// <summary>
    /// 'porcentaje_valor' is its own code, written with an underscore and distinct from
    /// 'porcentaje'.
    /// </summary>
    public const string PorcentajeValor = "porcentaje_valor";
    public const string Dolares = "dolares";

    public static readonly IReadOnlyList<string> Todos = [Pesos, Numero, Entero, Porcentaje, PorcentajeValor, Dolares];
}

/// <summary>
/// Security scope codes; 'cuenta' has the same text as TableroAgregados.Cuenta, so only the group
/// tells the two meanings apart.
/// </summary>
public static class TableroSeguridad
{
    public const string Vendedor = "vendedor";
    public const string Cuenta = "cuenta";
    public const string Usuario = "usuario";

    public static readonly IReadOnlyList<string> Todos = [Vendedor, Cuenta, Usuario];
}

public static class TableroPaletas
{
    /// <summary>
    /// Sabio has no arm of its own in Nombre, so 'sabio' and any unrecognised palette code both
    /// show as 'Sabio'.
    /// </summary>
    public const string Sabio = "sabio";
    public const string Vivos = "vivos";
    public const string Pastel = "pastel";
    public const string Oceano = "oceano";
    public const string Atardecer = "atardecer";
    public const string Bosque = "bosque";
    public const string Sobria = "sobria";
    public const string Empresa = "empresa";
    public const string Tonos = "tonos";

    /// <summary>
    /// Nombre para mostrar de la paleta; cualquier otra cae en la predeterminada.
    /// </summary>
    public static string Nombre(string paleta) => paleta switch
    {
        Vivos => "Vivos",
        Pastel => "Pastel",
        Oceano => "Océano",
        Atardecer => "Atardecer",
        Bosque => "Bosque",
        Sobria => "Sobria",
        Empresa => "De la empresa",
        Tonos => "Tonos del acento",
        _ => "Sabio"
    };

    /// <summary>
    /// Todas holds the nine palette codes with Sabio first.
    /// </summary>
    public static readonly IReadOnlyList<string> Todas = [Sabio, Vivos, Pastel, Oceano, Atardecer, Bosque, Sobria, Empresa, Tonos];
}

public static class TableroTarjetas
{
    /// <summary>
    /// Plana has no arm of its own in Nombre, so 'plana' and any unknown card code both show as
    /// 'Planas'.
    /// </summary>
    public const string Plana = "plana";
    public const string Franja = "franja";
    /// <summary>
    /// Same text as TableroFondos.Tinte; the two constants share a value but belong to different
    /// settings.
    /// </summary>
    public const string Tinte = "tinte";
    public const string Solida = "solida";

    public static string Nombre(string tarjeta) => tarjeta switch
    {
        Franja => "Con franja",
        Tinte => "Teñidas",
        Solida => "Sólidas",
        _ => "Planas"
    };

    public static readonly IReadOnlyList<string> Todas = [Plana, Franja, Tinte, Solida];
}

public static class TableroFondos
{
    public const string Neutro = "neutro";
    public const string Tinte = "tinte";
    public const string Degrade = "degrade";

    public static readonly IReadOnlyList<string> Todos = [Neutro, Tinte, Degrade];
}

public static class TableroPeriodos
{
    public const string Hoy = "hoy";
    public const string Ayer = "ayer";
    public const string Semana = "semana";
    public const string SemanaAnterior = "semana_anterior";
    public const string Mes = "mes";
    public const string MesAnterior = "mes_anterior";
    public const string Trimestre = "trimestre";
    public const string Anio = "anio";
    public const string AnioAnterior = "anio_anterior";
    public const string Ultimos7 = "ult7";
    public const string Ultimos30 = "ult30";
    public const string Ultimos90 = "ult90";
    /// <summary>
    /// Nombre labels 'ult365' as 'Últimos 12 meses' rather than as a day count, unlike the 7, 30
    /// and 90 day codes.
    /// </summary>
    public const string Ultimos365 = "ult365";
    public const string Todo = "todo";

    /// <summary>
    /// Nombre covers all 14 period codes; an unknown code comes back unchanged, as in
    /// TableroVisualTipos.
    /// </summary>
    public static string Nombre(string periodo) => periodo switch
    {
        Hoy => "Hoy",
        Ayer => "Ayer",
        Semana => "Esta semana",
        SemanaAnterior => "Semana pasada",
        Mes => "Este mes",
        MesAnterior => "Mes anterior",
        Trimestre => "Este trimestre",
        Anio => "Este año",
        AnioAnterior => "Año anterior",
        Ultimos7 => "Últimos 7 días",
        Ultimos30 => "Últimos 30 días",
        Ultimos90 => "Últimos 90 días",
        Ultimos365 => "Últimos 12 meses",
        Todo => "Todo",
        _ => periodo
    };

    public static readonly IReadOnlyList<string> Todos =
    [
        Hoy, Ayer, Semana, SemanaAnterior, Mes, MesAnterior, Trimestre, Anio, AnioAnterior,
        Ultimos7, Ultimos30, Ultimos90, Ultimos365, Todo
    ];
}

/// <summary>
/// Date level codes; several share their text with TableroPeriodos, for example 'mes', 'semana' and
/// 'anio'.
/// </summary>
public static class TableroNivelesFecha
{
    public const string Anio = "anio";
    public const string Trimestre = "trimestre";
    public const string Mes = "mes";
    public const string Semana = "semana";
    public const string Dia = "dia";
    public const string DiaSemana = "diasemana";

    // Del nivel más grueso al más fino; el día de la semana queda fuera de la jerarquía.
    public static readonly IReadOnlyList<string> Jerarquia = [Anio, Trimestre, Mes, Semana, Dia];
    /// <summary>
    /// Repeats the five Jerarquia levels in the same order and appends 'diasemana', giving six
    /// codes.
    /// </summary>
    public static readonly IReadOnlyList<string> Todos = [Anio, Trimestre, Mes, Semana, Dia, DiaSemana];
}
