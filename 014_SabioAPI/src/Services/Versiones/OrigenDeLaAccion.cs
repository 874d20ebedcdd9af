namespace SabioAPI.Services.Versiones;

/// <summary>
/// De dónde vino el cambio: la pantalla, Selrovik, el MCP o la importación.
/// </summary>
public sealed record OrigenDeLaAccion(
    string Origen, string? Modelo = null, string? Charla = null, string? Pedido = null, string? Borrador = null)
{
    public const string Pantalla = "PANTALLA";
    public const string Selrovik    = "SELROVIK";
    public const string Mcp      = "MCP";
    public const string Importa  = "IMPORTA";

    // AsyncLocal viaja con el flujo asíncrono: cada tarea ve el origen del ámbito que la creó.
    private static readonly AsyncLocal<OrigenDeLaAccion?> Ambiente = new();

    /// <summary>El origen del ámbito abierto; null si nadie lo marcó.</summary>
    public static OrigenDeLaAccion? Actual => Ambiente.Value;

    /// <summary>
    /// Abre un ámbito y devuelve con qué cerrarlo; al cerrarlo vuelve el origen que había antes.
    /// </summary>
    public IDisposable Abrir()
    {
        // The previous value is captured before being replaced, so nested scopes restore in stack
        // order when they are disposed inner first.
        var anterior = Ambiente.Value;
        Ambiente.Value = this;
        return new Cierre(() => Ambiente.Value = anterior);
    }

    private sealed class Cierre(Action alCerrar) : IDisposable
    {
        private Action? _alCerrar = alCerrar;

        public void Dispose()
        {
            // The action is cleared after the first run, so a second Dispose does not restore
            // again.
            _alCerrar?.Invoke();
            _alCerrar = null;
        }
    }
}
