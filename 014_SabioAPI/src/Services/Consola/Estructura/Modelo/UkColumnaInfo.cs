/*
 * Immutable positional record; unlike PkColumnaInfo, UkName comes before Column, so argument order
 * differs.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record UkColumnaInfo(
        string Table,
        string UkName,
        string Column,
        int Ordinal);
}
