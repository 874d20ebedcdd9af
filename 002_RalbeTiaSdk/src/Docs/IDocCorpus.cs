namespace RalbeTia.Sdk.Docs;

/// <summary>
/// Corpus de documentación que el agente lee: raíces publicadas por nombre, los archivos que
/// contienen y la resolución de una ruta lógica (<c>raiz/sub/archivo.md</c>) a la ruta real.
/// </summary>
public interface IDocCorpus
{
    IReadOnlyCollection<string> RootNames { get; }

    bool IsEmpty { get; }

    IEnumerable<DocFile> EnumerateFiles();

    bool TryResolve(string logicalPath, out string fullPath);
}
