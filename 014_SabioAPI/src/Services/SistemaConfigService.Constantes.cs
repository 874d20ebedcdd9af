using System.Collections.Concurrent;

namespace SabioAPI.Services;

public partial class SistemaConfigService : ISistemaConfigService
{
    // El catálogo cambia poco (cada release o edición del admin); 30 min hacen que
    // los cambios puedan tardar hasta 30 min en verse hasta que se invalida a mano.
    private static readonly TimeSpan CACHE_EXPIRATION_ARBOL = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Node keys are tracked per alias in _nodosCacheKeysByAlias, so an alias can be cleared before
    /// this expiry.
    /// </summary>
    private static readonly TimeSpan CACHE_EXPIRATION_NODOS = TimeSpan.FromMinutes(10);

    /// <summary>Claves de la caché de nodos registradas por alias de empresa, para invalidarlas juntas.</summary>
    private static readonly ConcurrentDictionary<string, ConcurrentBag<string>> _nodosCacheKeysByAlias = new();

    private static readonly TimeSpan CACHE_EXPIRATION_COMPROBANTES = TimeSpan.FromHours(2); // tabla estable del maestro
    private static readonly TimeSpan CACHE_EXPIRATION_PARAMETROS = TimeSpan.FromHours(1);

    // Permisos se cachean un poco — el usuario que cambia permisos suele ver a
    // los demás recién de nuevo, no es urgente. 10 min alcanza.
    private static readonly TimeSpan CACHE_EXPIRATION_PERMISOS = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CACHE_EXPIRATION_TABLAS_AUX = TimeSpan.FromHours(6); // tablas auxiliares cambian raramente

    /// <summary>Claves de la caché de permisos registradas por alias de empresa, para invalidarlas juntas.</summary>
    private static readonly ConcurrentDictionary<string, ConcurrentBag<string>> _permisosCacheKeysByAlias = new();

    /// <summary>Permisos que componen cada formulario de "lista con ABM", resueltos por prefijo.</summary>
    private static readonly (string Prefijo, string Botones)[] PermisosDeAbm =
    [
        ("ALTA", "Agregar"),
        ("MODI", "Modificar"),
        ("ELIM", "Eliminar"),
        ("IMPR", "Imprimir"),
    ];

    /// <summary>Formularios que manejan ABM.</summary>
    private static readonly HashSet<string> FormulariosDeAbm = new(
        ["frmABMobj", "frmArticulos", "frmABMCtas", "frmUsuarios"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Permisos del usuario por código; un usuario root puede todo.
    /// </summary>
    private sealed record PermisosDelUsuario(Dictionary<string, bool> Permisos, bool EsRoot)
    {
        /// <summary>
        /// A new empty instance on every access, not root, so every check on it is false.
        /// </summary>
        public static PermisosDelUsuario Ninguno => new([], false);

        /// <summary>
        /// Root wins before any lookup; for other users a missing code reads as false, so unknown
        /// permissions are denied.
        /// </summary>
        public bool Puede(string codigo) => EsRoot || Permisos.GetValueOrDefault(codigo);

        /// <summary>
        /// Only tells whether the code was loaded for the user, not whether it is granted; unlike
        /// Puede, root does not make unknown codes known.
        /// </summary>
        public bool Conoce(string codigo) => _codigos.Contains(codigo);

        /// <summary>
        /// Keys are trimmed and compared case-insensitively here, but the Permisos dictionary
        /// itself keeps its own comparer, so Conoce can be true for a code whose lookup in Puede
        /// misses.
        /// </summary>
        private readonly HashSet<string> _codigos = Permisos.Keys
            .Select(k => (k ?? string.Empty).Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Outer key is case-insensitive, while the inner dictionary uses the default ordinal comparer.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _sinPantalla = new(StringComparer.OrdinalIgnoreCase);

    // Pantallas de la API ya aseguradas, por "alias|codigo".
    private static readonly ConcurrentDictionary<string, byte> _pantallasAseguradas = new(StringComparer.OrdinalIgnoreCase);
}
