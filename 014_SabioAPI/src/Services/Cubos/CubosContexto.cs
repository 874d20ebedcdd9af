namespace SabioAPI.Services.Cubos;

/// <summary>
/// La empresa con que corre un trabajo de cubos fuera de un pedido (en segundo plano no hay
/// sesión de donde sacarla): queda para todo el flujo asíncrono que arranca adentro.
/// </summary>
public static class CubosContexto
{
    private static readonly AsyncLocal<string?> Ambiente = new();

    /// <summary>La empresa del flujo abierto con <see cref="ConAlias"/>; null fuera de él.</summary>
    public static string? Alias => Ambiente.Value;

    public static async Task ConAlias(string alias, Func<Task> trabajo)
    {
        var anterior = Ambiente.Value;
        Ambiente.Value = alias;
        try
        {
            await trabajo();
        }
        finally
        {
            Ambiente.Value = anterior;
        }
    }
}
