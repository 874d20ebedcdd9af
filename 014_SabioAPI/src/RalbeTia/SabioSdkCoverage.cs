namespace SabioAPI.RalbeTia;

/// <summary>La cobertura de tools de Selrovik: las funciones del SDK, las herramientas de Sabio y las que aloja el proveedor.</summary>
public sealed record SabioSdkCoverage(
    IReadOnlyList<string> FuncionesDelSdk,
    IReadOnlyList<string> HerramientasDeSabio,
    IReadOnlyList<string> AlojadasPorElProveedor)
{
    public static SabioSdkCoverage Current { get; } = new(
        RalbeTiaToolCatalog.FunctionNames, RalbeTiaToolCatalog.ProductionToolNames, RalbeTiaHostedTools.BlocklistNames);
}
