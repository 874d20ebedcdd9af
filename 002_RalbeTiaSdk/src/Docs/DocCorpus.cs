namespace RalbeTia.Sdk.Docs;

/// <summary>
/// Un archivo del corpus: la RUTA LÓGICA con la que el modelo lo pide (<c>{raíz}/...md</c>) y la RUTA FÍSICA donde vive.
/// </summary>
public sealed record DocFile(string LogicalPath, string FullPath);

/// <summary>Corpus de lectura sobre una o más carpetas raíz: cada raíz se publica con el nombre de su carpeta y sólo se
/// indexan las extensiones pedidas (por defecto <c>.md</c>).</summary>
/// <remarks>Una ruta resuelta tiene que quedar dentro de su raíz; ante un choque de nombres de raíz gana la primera.</remarks>
public sealed class DocCorpus : IDocCorpus
{
    /// <summary>
    /// Fallback when the caller passes no extensions, or only blank ones.
    /// </summary>
    private static readonly string[] DefaultExtensions = [".md"];

    /// <summary>holder: logical root → full root path.</summary>
    private readonly Dictionary<string, string> _roots;

    private readonly HashSet<string> _extensions;

    public DocCorpus(IEnumerable<string> rootDirectories, IEnumerable<string>? searchExtensions = null)
    {
        _roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rootDirectories)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // A relative root resolves against the current working directory; missing directories
            // are skipped, so the corpus may end up empty.
            var full = Path.GetFullPath(raw);
            if (!Directory.Exists(full)) continue;
            var name = new DirectoryInfo(full).Name;          // the logical root is the directory's NAME
            // Root names compare case-insensitively, so "Docs" and "docs" collide and the later
            // one is ignored.
            _roots.TryAdd(name, full);                        // first one wins on a name collision
        }

        // Accepts "md" or ".md" alike: " md " becomes ".md".
        var exts = (searchExtensions ?? DefaultExtensions)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.Trim().StartsWith('.') ? e.Trim() : "." + e.Trim());
        _extensions = new HashSet<string>(exts, StringComparer.OrdinalIgnoreCase);
        if (_extensions.Count == 0) _extensions.Add(".md");
    }

    /// <summary>Root names this corpus serves (logical prefix): the name of each root directory.</summary>
    public IReadOnlyCollection<string> RootNames => _roots.Keys;

    public bool IsEmpty => _roots.Count == 0;

    /// <summary>Enumerates every indexable file (logical path + full path).</summary>
    public IEnumerable<DocFile> EnumerateFiles()
    {
        foreach (var (rootName, rootPath) in _roots)
        {
            // Walks the whole tree on every call; nothing is cached, so files added later do show
            // up.
            foreach (var file in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
            {
                if (!_extensions.Contains(Path.GetExtension(file))) continue;
                // Logical paths always use '/', whatever the platform separator, to match what
                // TryResolve accepts.
                var rel = Path.GetRelativePath(rootPath, file).Replace(Path.DirectorySeparatorChar, '/');
                yield return new DocFile(rootName + "/" + rel, file);
            }
        }
    }

    /// <summary>Resolves a logical path to a full path, rejecting traversal outside the root (<c>..</c>, absolute paths,
    /// unknown roots) and missing files.</summary>
    public bool TryResolve(string logicalPath, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(logicalPath)) return false;

        var normalized = logicalPath.Replace('\\', '/').TrimStart('/');
        var slash = normalized.IndexOf('/');
        // Requires "root/rest": a bare root name, or a path starting with a slash after trimming,
        // is rejected.
        if (slash <= 0) return false;

        var rootName = normalized[..slash];
        var rel = normalized[(slash + 1)..];

        if (!_roots.TryGetValue(rootName, out var rootPath)) return false;

        // GetFullPath collapses "..", so "docs/../x" is caught by the prefix check that follows.
        var combined = Path.GetFullPath(Path.Combine(rootPath, rel));
        // The trailing separator keeps a sibling such as "/data/docs2" from passing as inside
        // "/data/docs".
        var rootWithSep = rootPath.EndsWith(Path.DirectorySeparatorChar)
            ? rootPath
            : rootPath + Path.DirectorySeparatorChar;
        // Ordinal comparison, so a combined path that differs from the root only in letter case is
        // rejected.
        if (!combined.StartsWith(rootWithSep, StringComparison.Ordinal)) return false; // escape attempt

        if (!File.Exists(combined)) return false;

        fullPath = combined;
        return true;
    }
}
