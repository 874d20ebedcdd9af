namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// Qué modelo corre cada rol y con cuánto razonamiento. Un modelo cuyo proveedor no tiene clave
/// cae al <see cref="Respaldo"/> (con <see cref="EsfuerzoRespaldo"/> si está cargado).
/// </summary>
public sealed class ModelosOptions
{
    /// <summary>Modelo del agente principal.</summary>
    public string Agente { get; set; } = "claude-sonnet-4-5";

    /// <summary>Modelo de las tareas auxiliares (resúmenes, redacción, clasificación).</summary>
    public string Auxiliar { get; set; } = "claude-haiku-4-5";

    /// <summary>Modelo que corre cuando el pedido no tiene clave o no se conoce; vacío = ninguno.</summary>
    public string? Respaldo { get; set; }

    /// <summary>Esfuerzo de razonamiento cuando corre el respaldo; vacío = el del pedido.</summary>
    public string? EsfuerzoRespaldo { get; set; }

    /// <summary>Esfuerzo de razonamiento por defecto ("low", "medium", "high").</summary>
    public string ThinkingEffort { get; set; } = "high";

    /// <summary>Tope de tokens de salida por vuelta.</summary>
    public int MaxOutputTokens { get; set; } = 8000;

    /// <summary>Presupuesto de pensamiento extendido (budget_tokens); 0 = sin pensamiento extendido.</summary>
    public int ThinkingBudgetTokens { get; set; } = 4000;

    /// <summary>Si se permite la búsqueda web hospedada por el proveedor.</summary>
    public bool BusquedaWeb { get; set; }

    /// <summary>Usos máximos de la búsqueda web en una llamada al modelo (Settings:SabioIA:Agents:Modelos:BusquedaWebMaxUsos).</summary>
    public int BusquedaWebMaxUsos { get; set; } = 15;

    public ModelosOptions Copiar() => (ModelosOptions)MemberwiseClone();
}
