/*
 * Result records for configuration import, key changes and undo, plus an exception that carries
 * the current version when the configuration changed after export.
 */
namespace SabioAPI.Services.Configuration;

public sealed record ImportacionConfig(int Agregados, int Cambiados, int Borrados, int SinBorrar = 0)
{
    /// <summary>
    /// SinBorrar is left out of the sum, so undeleted entries alone report no changes.
    /// </summary>
    public bool HuboCambios => Agregados + Cambiados + Borrados > 0;
};
public sealed record CambioConfig(string Clave, string Valor);
public sealed record DeshacerConfig(long Version, int Deshechos, IReadOnlyList<string> SinDeshacer);

public sealed class ConflictoConfiguracionException(long actual)
    : Exception("La configuración cambió desde que el archivo fue exportado.")
{
    public long Actual { get; } = actual;
}
