using RalbeTia.Sdk.Permissions;

namespace RalbeTia.Sdk.Specialists;

/// <summary>
/// Un agente delegable: un sub-agente al que el agente principal le encarga trabajo y del que
/// recibe de vuelta un resultado. Declara su prompt, su contrato de cierre, sus tools, las
/// capacidades que requiere, el ámbito de datos que necesita y los límites operativos que
/// acotan su ejecución.
/// </summary>
public sealed class SpecialistDescriptor
{
    /// <summary>
    /// Used as the registry key, compared case-insensitively, and matched against configuration and
    /// the skill list by the same ID.
    /// </summary>
    public required string Id { get; init; }
    public required string Nombre { get; init; }

    /// <summary>
    /// La decisión de cuándo es la skill correcta y cuándo hacer el trabajo sin ella.
    /// </summary>
    public required string Cuando { get; init; }

    /// <summary>
    /// La explicación breve de qué trae y qué da de vuelta, sin repetir la decisión de cuándo
    /// aplica (eso lo retiene <see cref="Cuando"/>).
    /// </summary>
    public string? Resumen { get; init; }

    public required string Instrucciones { get; init; }
    public required string ContratoDeCierre { get; init; }

    /// <summary>
    /// Encabezado que el resultado entregado DEBE contener para que cuente como cerrado.
    /// Nulo = sin clave.
    /// </summary>
    public string? ClaveDeCierre { get; init; }

    public string? Modelo { get; init; }
    public string? Razonamiento { get; init; }
    /// <summary>
    /// The registry resolves this as the larger of the configured and declared values, so
    /// configuration can raise it but never lower it.
    /// </summary>
    public int MaxIteraciones { get; init; }
    public int MaxOutputTokens { get; init; }
    /// <summary>
    /// Zero or negative means no limit of its own; TieneTiempoPropio only counts values above zero.
    /// </summary>
    public int MaxWallClockSeconds { get; init; }
    public int TopeDuroSegundos { get; init; }
    /// <summary>
    /// Same rule as the time limits: only a value above zero counts as the role's own token budget.
    /// </summary>
    public int MaxTokens { get; init; }

    public IReadOnlyList<string> Tools { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Las capacidades que su ejecución requiere: vacío == solo-lectura. Ver
    /// <see cref="DisponiblePara"/>.
    /// </summary>
    public IReadOnlyList<string> Capacidades { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Si es true, solo está disponible para quien ve toda la empresa.
    /// </summary>
    public bool RequiereAlcanceEmpresa { get; init; } = true;

    /// <summary>
    /// Tiene un límite de tiempo propio (de pared o tope duro).
    /// </summary>
    public bool TieneTiempoPropio => MaxWallClockSeconds > 0 || TopeDuroSegundos > 0;

    /// <summary>
    /// El mismo criterio para los tokens.
    /// </summary>
    public bool TieneTokensPropios => MaxTokens > 0;

    public bool RequiereAdjunto { get; init; }

    public string? SinAdjunto { get; init; }

    public bool UnoPorArchivo { get; init; }

    public bool CitarResultado { get; init; }

    public bool ArmaTarjeta { get; init; }

    public bool ListaDeTareas { get; init; }

    public bool CierreConCuerpo { get; init; }

    public IReadOnlyList<string> Extensiones { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Transversales { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Rutas de documentación del corpus que se embeben en el prompt como conocimiento del
    /// dominio. Vacío == el rol no tiene corpus dedicado.
    /// </summary>
    public IReadOnlyList<string> Playbook { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Disponible si el alcance alcanza (cuando se requiere toda la empresa) y todas sus
    /// capacidades están concedidas.
    /// </summary>
    public bool DisponiblePara(IReadOnlySet<string> capacidadesConcedidas, AgentDataScope alcance)
    {
        // The scope check runs first, so a company-wide role is refused to a narrower scope even
        // when every capability is granted.
        if (RequiereAlcanceEmpresa && !alcance.VeTodaLaEmpresa)
        {
            return false;
        }

        // Every listed capability must be in the granted set; an empty Capacidades list passes for
        // any grant, which is why empty reads as read-only.
        return Capacidades.All(capacidadesConcedidas.Contains);
    }
}
