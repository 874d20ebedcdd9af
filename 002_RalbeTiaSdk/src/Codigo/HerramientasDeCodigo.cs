using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// Los nombres de las herramientas de lectura de código y de BD, en un solo lugar.
/// </summary>
public static class HerramientasDeCodigo
{
    /// <summary>
    /// CodigoLeerTool writes "codigo_archivos" and "codigo_grep" literally in its not-found
    /// message, so renaming these means changing that text too.
    /// </summary>
    public const string Grep = "codigo_grep";
    public const string Leer = "codigo_leer";
    public const string Archivos = "codigo_archivos";
    public const string Investigar = "investigar_codigo";
    public const string BaseGrep = "base_grep";
    public const string BaseLeer = "base_leer";

    /// <summary>Si el nombre es el de una de estas herramientas, sin distinguir mayúsculas.</summary>
    public static bool Es(string? nombre) => nombre is not null && Nombres.Contains(nombre, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Si la herramienta lee código: por la capacidad que pide o por su nombre.
    /// </summary>
    public static bool LeeCodigo(IAgentTool tool) =>
        tool.Descriptor.RequiredCapability == "agent.codigo.leer" || Es(tool.Descriptor.Name);

    /// <summary>
    /// Es, and through it LeeCodigo, recognizes only the names in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Nombres = [Grep, Leer, Archivos, Investigar, BaseGrep, BaseLeer];
}
