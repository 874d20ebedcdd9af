using System.Text.Json.Nodes;
using static RalbeTia.Sdk.Providers.ModelRequest;

namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Descripción de una tool expuesta al modelo: nombre, descripción y esquema JSON de argumentos.
/// </summary>
public sealed class ToolDescriptor
{
    /// <summary>
    /// The setter runs the text through AdaptarTexto on init, so Description returns the adapted
    /// text and never the raw value.
    /// </summary>
    private readonly string _description = string.Empty;
    private ToolGroup _grupo;

    /// <summary>Nombre estable que se expone al modelo.</summary>
    public required string Name { get; init; }

    /// <summary>Texto descriptivo: el «qué hace» y el «para qué» que debe tenerse presente cuando se la invoque.</summary>
    public required string Description { get => _description; init => _description = AdaptarTexto(value); }

    /// <summary>Esquema JSON de argumentos.</summary>
    public required JsonObject ParametersSchema { get; init; }

    /// <summary>Categoría de la tool.</summary>
    public ToolCategory Category { get; init; }

    /// <summary>
    /// Capacidad que habilita esta tool, si la requiere.
    /// </summary>
    public string? RequiredCapability { get; init; }

    /// <summary>
    /// Si la tool requiere alcance de empresa.
    /// </summary>
    public bool RequiereAlcanceEmpresa { get; init; }

    /// <summary>
    /// Si la tool requiere alcance acotado.
    /// </summary>
    public bool RequiereAlcanceAcotado { get; init; }

    /// <summary>Límite de longitud del resultado y timeout por invocación.</summary>
    public ToolLimits Limits { get; init; } = new(MaxResultChars: 12000, TimeoutSeconds: 30);

    /// <summary>Grupo al que pertenece la tool.</summary>
    public ToolGroup Grupo { get => _grupo; init => _grupo = value; }

    /// <summary>
    /// Devuelve la misma descripción con otro grupo, sin tener que nombrar cada propiedad.
    /// </summary>
    public ToolDescriptor ConGrupo(ToolGroup grupo)
    {
        // MemberwiseClone is shallow: the copy shares the same ParametersSchema JsonObject and
        // Limits. Mutating the schema of one changes the other too.
        var copia = (ToolDescriptor)MemberwiseClone();
        // The backing field is written directly because the init accessor cannot be used on an
        // object that already exists.
        copia._grupo = grupo;
        return copia;
    }

    /// <summary>Etiqueta libre para registro/diagnóstico.</summary>
    public string? Origen { get; init; }

    /// <summary>
    /// Si vale igual para todos. El valor por defecto es no marcarla.
    /// </summary>
    public bool Transversal { get; init; }

    /// <summary>
    /// Si la tool es un <b>sondeo del entorno</b>.
    /// </summary>
    /// <remarks>
    /// Se declara en la tool y no se infiere en el runtime; por defecto no lo es.
    /// </remarks>
    public bool Sondeo { get; init; }
}
