namespace SabioDbContext.Esquema;

/// <summary>Lo que SabioDbContext quiere que la base sea.</summary>
public sealed record TablaFisica(
    string Nombre,
    Type Clase,
    string? Descripcion,
    string? NombreClavePrimaria,
    IReadOnlyList<string> ClavePrimaria,
    IReadOnlyList<ColumnaFisica> Columnas,
    IReadOnlyList<ClaveForaneaFisica> ClavesForaneas,
    IReadOnlyList<ClaveUnicaFisica> ClavesUnicas,
    IReadOnlyList<IndiceFisico> Indices,
    IReadOnlyList<ChequeoFisico> Chequeos);
