/*
 * Immutable records that hold database metadata for indexes, generators, functions, views and
 * procedures. Child records point to their parent by its name and order themselves by Ordinal.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record IndiceColumnaInfo(
        string Table,
        string IndexName,
        string Column,
        int Ordinal);

    public sealed record GeneradorInfo(string Name);

    public sealed record FuncionInfo(
        string Name,
        string Source)
    {
        /// Externa (UDF o de otro motor): Firebird no guarda su código.
        public bool IsExternal => string.IsNullOrWhiteSpace(Source);
    }

    /// <summary>
    /// Precision, Scale and Size are stored as strings, not numbers.
    /// </summary>
    public sealed record FuncionArgumentoInfo(
        string Function,
        string ArgumentName,
        string DataType,
        string Precision,
        string Scale,
        string Size,
        string DefaultSource,
        int Ordinal);

    public sealed record VistaInfo(
        string Name,
        string Definition);

    public sealed record VistaColumnaInfo(
        string View,
        string Column,
        int Ordinal);

    /// <summary>
    /// IsExternal is also true when Source is null or empty, as well as whitespace.
    /// </summary>
    public sealed record ProcedimientoInfo(
        string Name,
        string Source)
    {
        /// Externo (de otro motor): Firebird no guarda su código.
        public bool IsExternal => string.IsNullOrWhiteSpace(Source);
    }
}
