/*
 * Immutable positional record linking a Table's Column to PkName with an int Ordinal.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record PkColumnaInfo(
        string Table,
        string Column,
        string PkName,
        int Ordinal);
}
