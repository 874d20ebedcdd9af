using SabioAPI.Configuration;

namespace SabioAPI;

/// <summary>
/// Constantes de la aplicación.
/// </summary>
public static class ApplicationConstants
{
    /// <summary>
    /// Prefijos de código (USECASE) de las pantallas propias de la API: una cuenta está completa cuando tiene
    /// alguna pantalla de cada uno, y son las que se copian desde el temporal cuando faltan.
    /// </summary>
    public static readonly string[] PrefijosPantallasLDExport = PantallasDeLaApi.Todas.Select(p => p.Codigo).ToArray();
}
