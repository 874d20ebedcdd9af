/*
 * Layers extra files over an inner corpus without copying them: the constructor normalizes and
 * filters the extras once, and each member answers from the inner corpus first and then adds the
 * extras. Resolution tries the inner corpus before the extras table, so an inner file shadows an
 * extra with the same logical path.
 */
namespace RalbeTia.Sdk.Docs;

/// <summary>Un corpus con ARCHIVOS EXTRA sumados a los de la base sin copias (la base no se toca): una ruta lógica se
/// resuelve primero contra la base y después contra los extras, y los docs extra también se enumeran.</summary>
public sealed class OverlayDocCorpus : IDocCorpus
{
    private readonly IDocCorpus _inner;
    private readonly Dictionary<string, string> _extras;

    public OverlayDocCorpus(IDocCorpus inner, IEnumerable<DocFile> extraFiles)
    {
        _inner = inner;
        _extras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in extraFiles)
        {
            if (string.IsNullOrWhiteSpace(file.LogicalPath) || string.IsNullOrWhiteSpace(file.FullPath)) continue;
            if (!File.Exists(file.FullPath)) continue;
            // Keys are normalized the same way as lookups, so "/root\a.md" is stored as
            // "root/a.md"; TryAdd keeps the first of any duplicate.
            _extras.TryAdd(file.LogicalPath.Replace('\\', '/').TrimStart('/'), Path.GetFullPath(file.FullPath));
        }
    }

    public IReadOnlyCollection<string> RootNames
    {
        get
        {
            if (_extras.Count == 0) return _inner.RootNames;
            var roots = _inner.RootNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var key in _extras.Keys)
            {
                var slash = key.IndexOf('/');
                // A key with no slash counts whole as a root name.
                roots.Add(slash > 0 ? key[..slash] : key);
            }
            return roots;
        }
    }

    public bool IsEmpty => _inner.IsEmpty && _extras.Count == 0;

    public IEnumerable<DocFile> EnumerateFiles()
    {
        foreach (var file in _inner.EnumerateFiles()) yield return file;
        // Extras follow the inner files, in ordinal key order, so enumeration is repeatable.
        foreach (var (logical, full) in _extras.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            yield return new DocFile(logical, full);
        }
    }

    public bool TryResolve(string logicalPath, out string fullPath)
    {
        if (_inner.TryResolve(logicalPath, out fullPath)) return true;

        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(logicalPath)) return false;
        var normalized = logicalPath.Replace('\\', '/').TrimStart('/');
        // Existence is checked again because the file may have been removed since construction.
        if (!_extras.TryGetValue(normalized, out var extra) || !File.Exists(extra)) return false;

        fullPath = extra;
        return true;
    }
}
