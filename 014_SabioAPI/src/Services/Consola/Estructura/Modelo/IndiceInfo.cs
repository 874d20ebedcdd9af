/*
 * Immutable two-field record holding Name and Table, compared by value.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record IndiceInfo(
        string Name,
        string Table);
}
