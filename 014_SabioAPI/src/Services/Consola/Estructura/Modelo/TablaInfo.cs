/*
 * Immutable record carrying one table name from the schema projection.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record TablaInfo(string Name);
}
