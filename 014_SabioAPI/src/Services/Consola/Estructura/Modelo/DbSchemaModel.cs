/*
 * Holds a snapshot of a database schema as flat lists of immutable records, one list per kind of
 * object. Child records point to their owner by a name string rather than by object reference, so
 * consumers join the lists by name. Each list defaults to an empty array, so a model built without
 * some section still enumerates as empty.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo;

/// <summary>
/// Procedure names the owning procedure and Ordinal gives the parameter's position; precision,
/// scale and size are kept as text rather than numbers.
/// </summary>
public sealed record ProcedimientoParametroInfo(
    string Procedure,
    string Name,
    string Direction,
    string DataType,
    string Precision,
    string Scale,
    string Size,
    string DefaultSource,
    int Ordinal
);

public sealed record ExcepcionInfo(
    string Name,
    string Message
);

/// <summary>
/// Table names the table the trigger belongs to, Sequence is kept as text, and Inactive flags a
/// trigger that is switched off.
/// </summary>
public sealed record TriggerInfo(
    string Name,
    string Table,
    string Sequence,
    string Type,
    bool Inactive,
    string Source
);

/// <summary>
/// Every property is init-only and exposed as a read-only list, so the model is filled once in an
/// object initializer and not changed through these properties afterwards.
/// </summary>
public sealed class DbSchemaModel
{
    public IReadOnlyList<DominioInfo> Domains { get; init; } = Array.Empty<DominioInfo>();
    public IReadOnlyList<TablaInfo> Tables { get; init; } = Array.Empty<TablaInfo>();
    public IReadOnlyList<ColumnaInfo> Columns { get; init; } = Array.Empty<ColumnaInfo>();
    public IReadOnlyList<PkColumnaInfo> PrimaryKeys { get; init; } = Array.Empty<PkColumnaInfo>();
    public IReadOnlyList<FkInfo> ForeignKeys { get; init; } = Array.Empty<FkInfo>();
    public IReadOnlyList<FkColumnaInfo> ForeignKeyColumns { get; init; } = Array.Empty<FkColumnaInfo>();
    public IReadOnlyList<UkColumnaInfo> UniqueKeys { get; init; } = Array.Empty<UkColumnaInfo>();
    public IReadOnlyList<IndiceInfo> Indexes { get; init; } = Array.Empty<IndiceInfo>();
    public IReadOnlyList<IndiceColumnaInfo> IndexColumns { get; init; } = Array.Empty<IndiceColumnaInfo>();
    public IReadOnlyList<GeneradorInfo> Generators { get; init; } = Array.Empty<GeneradorInfo>();
    public IReadOnlyList<FuncionInfo> Functions { get; init; } = Array.Empty<FuncionInfo>();
    public IReadOnlyList<FuncionArgumentoInfo> FunctionArguments { get; init; } = Array.Empty<FuncionArgumentoInfo>();
    public IReadOnlyList<VistaInfo> Views { get; init; } = Array.Empty<VistaInfo>();
    public IReadOnlyList<VistaColumnaInfo> ViewColumns { get; init; } = Array.Empty<VistaColumnaInfo>();
    public IReadOnlyList<ProcedimientoInfo> Procedures { get; init; } = Array.Empty<ProcedimientoInfo>();
    public IReadOnlyList<ProcedimientoParametroInfo> ProcedureParameters { get; init; } = Array.Empty<ProcedimientoParametroInfo>();
    public IReadOnlyList<ExcepcionInfo> Exceptions { get; init; } = Array.Empty<ExcepcionInfo>();
    public IReadOnlyList<TriggerInfo> Triggers { get; init; } = Array.Empty<TriggerInfo>();
}
