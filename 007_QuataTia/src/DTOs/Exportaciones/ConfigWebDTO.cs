namespace QuataTia.DTOs.Exportaciones;

/// <summary>
/// Configuración web de una casilla de entrada del informe.
///
/// Todo opcional y con defaults: el JSON grabado de antes se lee igual y no hay
/// nada adjunto que migrar.
/// </summary>
public class EntradaConfigWebDTO
{
    /// <summary>
    /// Code of a filter template, looked up through PlantillasDeFiltro.Buscar.
    /// </summary>
    public string? Plantilla { get; set; }

    public string? Modo { get; set; }

    /// <summary>
    /// Name of the input this one depends on; CampoPadre is the column that links them.
    /// </summary>
    public string? DependeDe { get; set; }

    public string? CampoPadre { get; set; }

    public List<OpcionFijaDTO>? Opciones { get; set; }

    /// <summary>
    /// Used when the options come from a query instead of the fixed Opciones list.
    /// </summary>
    public string? SqlOpciones { get; set; }

    /// <summary>Código de los <see cref="DefectosDinamicos"/>: "hoy", "mes-actual", "usuario".</summary>
    public string? DefectoDinamico { get; set; }

    /// <summary>
    /// Several default values at once, for an input that accepts more than one.
    /// </summary>
    public List<string>? DefectosVarios { get; set; }

    /// <summary>Dónde va la casilla en la pantalla.</summary>
    public string? Lugar { get; set; }

    /// <summary>
    /// Nullable: null means no position was set, which is not the same as zero.
    /// </summary>
    public int? Orden { get; set; }
    public string? Ayuda { get; set; }
}

/// <summary>Una opción fija de una lista.</summary>
public class OpcionFijaDTO
{
    /// <summary>
    /// Valor is what gets sent; Texto is only what is shown.
    /// </summary>
    public string Valor { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
}

/// <summary>
/// Defectos que se calculan solos, no un texto escrito en el momento.
/// </summary>
public static class DefectosDinamicos
{
    /// <summary>
    /// These codes are stored in the saved JSON, so changing a value breaks configurations already
    /// saved.
    /// </summary>
    public const string Hoy = "hoy";
    public const string Ayer = "ayer";
    public const string InicioMes = "inicio-mes";
    public const string FinMes = "fin-mes";
    public const string InicioMesAnterior = "inicio-mes-anterior";
    public const string FinMesAnterior = "fin-mes-anterior";
    public const string InicioAnio = "inicio-anio";
    public const string MesActual = "mes-actual";
    public const string AnioActual = "anio-actual";

    /// <summary>
    /// Session-based defaults; the caller resolves them through ValoresDeSesionDTO.
    /// </summary>
    public const string Usuario = "usuario";
    public const string Vendedor = "vendedor";
    public const string Deposito = "deposito";

    /// <summary>
    /// List of date defaults with their display names; a new date code needs an entry here to be
    /// offered.
    /// </summary>
    public static readonly IReadOnlyList<(string Codigo, string Descri)> DeFecha =
    [
        (Hoy, "Hoy"),
        (Ayer, "Ayer"),
        (InicioMes, "Primero de este mes"),
        (FinMes, "Último de este mes"),
        (InicioMesAnterior, "Primero del mes anterior"),
        (FinMesAnterior, "Último del mes anterior"),
        (InicioAnio, "Primero de este año"),
    ];

    /// <summary>Código de la sesión + etiqueta de la casilla — el texto merece una sola fuente.</summary>
    public static readonly IReadOnlyList<(string Codigo, string Descri, string Etiqueta)> DeLaSesion =
    [
        (Usuario, "El usuario que entra", "usuario"),
        (Vendedor, "El vendedor que entra", "vendedor"),
        (Deposito, "El depósito del usuario", "deposito"),
    ];
}

/// <summary>
/// Valores de la sesión ya resueltos — que los pregunte el llamador y no este paquete.
/// </summary>
public class ValoresDeSesionDTO
{
    /// <summary>
    /// Always present, while Vendedor and Deposito can be null when the session has none.
    /// </summary>
    public int Usuario { get; set; }
    public int? Vendedor { get; set; }
    public int? Deposito { get; set; }
}
