/*
 * Immutable positional record for one column, compared by value; Precision and Scale stay strings
 * while Size and Ordinal are ints.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record ColumnaInfo(
        string Table,
        string Name,
        string Domain,
        string DataType,
        string Precision,
        string Scale,
        int Size,
        string Default,
        bool Nullable,
        int Ordinal);
}
