/*
 * Immutable positional record pairing a Column with a ReferencedTable and ReferencedColumn under
 * one ConstraintName.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record FkColumnaInfo(
        string Table,
        string ConstraintName,
        string Column,
        string ReferencedTable,
        string ReferencedColumn,
        int Ordinal);
}
