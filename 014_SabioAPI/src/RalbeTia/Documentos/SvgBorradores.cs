namespace SabioAPI.RalbeTia.Documentos;

/// <summary>SVG generados pero aún no exportados a archivo.
///
/// Por charla (alias + usuario + sesión), TTL 24 h, cap 30. Una charla no puede reventar
/// la RAM del backend.</summary>
public sealed class SvgBorradores
{
    public sealed record Borrador(string Nombre, string Svg, float Ancho, float Alto, DateTime Guardado);

    /// <summary>Cap por charla: 30.</summary>
    public const int MaxPorCharla = 30;
    /// <summary>Lifetime: 24 h; pasado ese tiempo el borrador se descarta.</summary>
    private static readonly TimeSpan Vida = TimeSpan.FromHours(24);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, Borrador>>
        _porCharla = new(StringComparer.Ordinal);

    /// <summary>Guarda/reemplaza el borrador por su <c>Nombre</c> dentro de la charla. Si ya
    /// existía uno con el mismo nombre lo sobreescribe; si el nombre es nuevo y la charla ya
    /// llegó al cap, no lo guarda. Devuelve el mensaje de aviso (o null).</summary>
    public string? Guardar(string alias, string usuario, string sesion, Borrador borrador)
    {
        Limpiar();
        // Draft names compare case-insensitively, so "Plano" and "plano" share one slot.
        var charla = _porCharla.GetOrAdd(Clave(alias, usuario, sesion),
            _ => new System.Collections.Concurrent.ConcurrentDictionary<string, Borrador>(StringComparer.OrdinalIgnoreCase));
        // The cap counts expired drafts that the cleanup pass has not yet removed. A name already
        // present in the conversation is always accepted, even at the cap, because it replaces a
        // draft instead of adding one.
        if (!charla.ContainsKey(borrador.Nombre) && charla.Count >= MaxPorCharla)
            return $"Ya hay {MaxPorCharla} archivos en esta charla: armá el paquete o reusá un nombre.";
        charla[borrador.Nombre] = borrador;
        return null;
    }

    /// <summary>Lista todos los borradores de la charla (sin caducados).</summary>
    public IReadOnlyList<Borrador> DeLaCharla(string alias, string usuario, string sesion)
    {
        // An unknown conversation gives an empty list, not null.
        if (!_porCharla.TryGetValue(Clave(alias, usuario, sesion), out var charla)) return new List<Borrador>();
        return charla.Values
            .Where(b => DateTime.UtcNow - b.Guardado < Vida)
            .OrderBy(b => b.Nombre, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    /// <summary>Quita los borradores caducados y las charlas que quedan vacías.</summary>
    private void Limpiar()
    {
        foreach (var (clave, charla) in _porCharla)
        {
            foreach (var (nombre, b) in charla)
            {
                // The age test uses >=, while DeLaCharla keeps drafts with < Vida, so a draft at
                // exactly 24 h is gone from both.
                if (DateTime.UtcNow - b.Guardado >= Vida) charla.TryRemove(nombre, out _);
            }
            if (charla.IsEmpty) _porCharla.TryRemove(clave, out _);                          // listas vacías fuera
        }
    }

    private static string Clave(string alias, string usuario, string sesion)
        => $"{alias.Trim().ToUpperInvariant()}|{usuario.Trim().ToUpperInvariant()}|{sesion}";
}
