using System.Text.Json;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Providers;

// Lo que el bucle del agente le pide a un proveedor; cada proveedor lo traduce a su forma.
public sealed class ModelRequest
{
    // Adaptador de texto aplicado al system; por defecto devuelve el texto sin cambios.
    public static Func<string, string> AdaptarTexto { get; set; } = static texto => texto;

    // Modelo que atiende.
    public required string Model { get; set; }

    // Sistema del turno; pasa por AdaptarTexto al asignarse.
    private readonly string _system = string.Empty;
    /// <summary>
    /// Adaptation runs once, when the request is built: replacing AdaptarTexto afterwards never
    /// changes requests that already exist, and the stored value is always the adapted text.
    /// </summary>
    public required string System
    {
        // AdaptarTexto is static, so one assignment affects every ModelRequest created afterwards,
        // on any thread; a null adapter would make this init throw.
        get => _system; init => _system = AdaptarTexto(value);
    }

    // Mensajes del turno.
    public required IReadOnlyList<ModelMessage> Messages { get; init; }

    // Tools que el modelo puede llamar (esquema JSON); vacía = ninguna.
    public IReadOnlyList<ToolDescriptor> Tools { get; init; } = Array.Empty<ToolDescriptor>();

    // Tope de tokens de salida. 8000 por defecto.
    public int MaxOutputTokens { get; init; } = 8000;

    // Esfuerzo de pensamiento; "high" por defecto.
    public string ThinkingEffort { get; set; } = "high";

    // Presupuesto de pensamiento extendido en tokens (budget_tokens).
    public int ThinkingBudgetTokens { get; init; }

    public bool CargaDiferida { get; init; }

    // Usos máximos de la búsqueda web hospedada en el servidor del proveedor.
    public int BusquedaWebMaxUsos { get; init; }

    public bool SinLlamarTools { get; init; }

    public int MensajesDeTurnosAnteriores { get; init; }

    // Caché de una hora ('ttl: 1h') en vez de la de 5 min.
    public bool CacheDeUnaHora { get; init; }

    // Seed de muestreo.
    public int? Seed { get; init; }

    // Salida tipada por un JSON Schema; el proveedor lo serializa a su forma (Anthropic: output_config.format).
    public JsonElement? EsquemaDeSalida { get; init; }

    // Desactiva el caché.
    public bool SinCache { get; init; }
}
