/*
 * Immutable record with value equality, holding a name, six integer counts and an optional error
 * that defaults to null.
 */
namespace SabioAPI.Services.Domain
{
    public sealed record InformeEliminado(
        string Nombre,
        int    Entradas,
        int    Archivos,
        int    Salidas,
        int    CasosDeUso,
        int    Ocultos,
        int    Permisos,
        string? Error = null
    );
}
