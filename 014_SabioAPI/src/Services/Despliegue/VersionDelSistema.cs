using System.Reflection;

namespace SabioAPI.Services.Despliegue;

/// <summary>
/// La versión con que se compiló la API, de su InformationalVersion ("1.2.3+commit") y del metadato
/// "Canal" del ensamblado. Sin versión en el código, Numero es null.
/// </summary>
public static class VersionDelSistema
{
    private static readonly Assembly Ensamblado = typeof(VersionDelSistema).Assembly;

    private static readonly string? Informativa =
        Ensamblado.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    /// <summary>La versión, sin el commit ("1.2.3"); vacía si el código no la tiene.</summary>
    public static string Texto { get; } = Informativa?.Split('+')[0].Trim() ?? string.Empty;

    public static Version? Numero { get; } = Interpretar(Texto);

    /// <summary>El commit que sigue al "+" de la versión, si vino.</summary>
    public static string? Commit { get; } =
        Informativa is not null && Informativa.IndexOf('+') is var mas and >= 0 ? Informativa[(mas + 1)..].Trim() : null;

    public static string? Canal { get; } = Ensamblado.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => string.Equals(a.Key, "Canal", StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// "1.2.3", "v1.2.3", "1.2.3-beta" o "1.2.3+commit" como Version; null si no es una versión.
    /// </summary>
    public static Version? Interpretar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;

        string limpio = texto.Trim().TrimStart('v', 'V');
        int corte = limpio.IndexOfAny(['+', '-', ' ']);
        if (corte >= 0)
            limpio = limpio[..corte];

        return Version.TryParse(limpio, out Version? version) ? version : null;
    }
}
