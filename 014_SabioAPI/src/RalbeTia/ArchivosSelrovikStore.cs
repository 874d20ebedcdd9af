/*
 * Keeps each person's uploaded files in one shared concurrent dictionary keyed by a 32-hex-digit
 * id, and mirrors each one on disk as a .bin data file plus a .json metadata record in a folder
 * built from alias and user. Guardar and Reemplazar first call Purgar, which trims memory and that
 * person's folder, and then write to memory and disk. Reads try memory first and fall back to disk
 * while the 30-day life lasts, caching entries younger than four hours again. Memory lookups are
 * filtered by alias and user through EsDe, and disk lookups through the folder path. Buscar and
 * the listings merge memory and disk ids and drop duplicates.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Archivos que la persona subió: se guardan en memoria y en disco, en la carpeta de cada persona, y vencen a los 30 días.
/// Cada persona solo ve lo suyo.
/// </summary>
public sealed class ArchivosSelrovikStore
{
    /// <summary>
    /// Stored entries are never mutated: Reemplazar builds a new record with `with` and swaps it in
    /// under the same id.
    /// </summary>
    public sealed record Archivo(
        string Alias,
        string Usuario,
        string Nombre,
        string ContentType,
        byte[] Datos,
        DateTime Creado)
    {
        /// <summary>Vuelta del archivo: 1 la subida original y 2 en adelante cada reemplazo.</summary>
        public int Version { get; init; } = 1;

        /// <summary>
        /// Sesion holds the trimmed chat id, or null when blank, and Buscar and NombresDeLaCharla
        /// compare it ordinally. Cambio is set again on every replacement, so a replacement without
        /// a note clears the previous one.
        /// </summary>
        public string? Sesion { get; init; }
        public string? Cambio { get; init; }

        /// <summary>
        /// Nota que acompaña al archivo. Se descarta si está vacía o pasa de 12000 caracteres.
        /// </summary>
        public string? Receta { get; init; }
    }

    /// <summary>
    /// One dictionary holds every person's files, and ids are compared case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, Archivo> _archivos = new(StringComparer.Ordinal);
    /// <summary>
    /// Vida decides whether a file is visible at all. VidaEnMemoria only decides how long it stays
    /// cached, after which Purgar drops it and reads go to disk.
    /// </summary>
    private static readonly TimeSpan Vida = TimeSpan.FromDays(30);
    private static readonly TimeSpan VidaEnMemoria = TimeSpan.FromHours(4);

    /// <summary>
    /// Guarda el archivo en memoria y en disco, en la carpeta de la persona, y devuelve su id.
    /// </summary>
    public string Guardar(string alias, string usuario, string nombre, string contentType, byte[] datos,
        string? sesion = null, string? receta = null)
    {
        // Purging before inserting counts the new bytes toward the cap but never removes the new
        // file, so a single file over 50 MiB is still stored after everything older is evicted.
        Purgar(alias, usuario, datos.Length);
        // The "N" format yields 32 hex digits without dashes, which is the shape Buscar and
        // LeerDeDisco test for.
        var id = Guid.NewGuid().ToString("N");
        var archivo = new Archivo(alias.Trim(), usuario.Trim(), nombre, contentType, datos, DateTime.UtcNow)
        {
            Sesion = string.IsNullOrWhiteSpace(sesion) ? null : sesion.Trim(),
            Receta = Recortar(receta)
        };
        // Memory is written before disk, so if Escribir fails silently the file stays readable
        // until the four-hour sweep drops it.
        _archivos[id] = archivo;
        Escribir(id, archivo);
        return id;
    }

    /// <summary>
    /// Guarda la versión nueva como una vuelta más del mismo archivo, con el mismo id.
    /// </summary>
    public Archivo? Reemplazar(string id, string alias, string usuario, byte[] datos,
        string? cambio, string? receta = null, string? nombre = null, string? contentType = null)
    {
        // Leer applies ownership and the 30-day life, so an expired or foreign id returns null
        // before anything is purged or written.
        var anterior = Leer(id, alias, usuario);
        if (anterior is null)
        {
            return null;
        }
        Purgar(alias, usuario, datos.Length);
        // Version goes through Math.Max, so a stored 0 becomes 2 and a stored 3 becomes 4.
        // Resetting Creado restarts the 30-day life and puts the file first in listings. A null
        // receta keeps the old note, while a blank or too-long one clears it. Alias, Usuario and
        // Sesion carry over from the previous version.
        var nuevo = anterior with
        {
            Datos = datos, Creado = DateTime.UtcNow, Version = Math.Max(1, anterior.Version) + 1,
            Cambio = string.IsNullOrWhiteSpace(cambio) ? null : cambio.Trim(), Receta = receta is null ? anterior.Receta : Recortar(receta),
            Nombre = string.IsNullOrWhiteSpace(nombre) ? anterior.Nombre : nombre,
            ContentType = string.IsNullOrWhiteSpace(contentType) ? anterior.ContentType : contentType
        };
        // Both the memory entry and the .bin/.json pair are overwritten under the same id, so only
        // the latest version survives.
        _archivos[id] = nuevo;
        Escribir(id, nuevo);
        return nuevo;
    }

    /// <summary>
    /// Length is checked before trimming, so surrounding spaces count toward the 12000 limit. For
    /// example, " hola " becomes "hola", and a note of 12001 characters becomes null.
    /// </summary>
    private static string? Recortar(string? receta) =>
        string.IsNullOrWhiteSpace(receta) || receta.Length > 12000 ? null : receta.Trim();

    /// <summary>
    /// Busca un archivo de la persona por su id o por su nombre. Cuando la charla va por sesión, primero se miran los archivos
    /// de ESA charla; el nombre exacto gana al parcial.
    /// </summary>
    public (string Id, Archivo Archivo)? Buscar(string alias, string usuario, string? pedido, string? sesion)
    {
        // The whitespace trim runs before the quote trim, so " «informe» " becomes "informe".
        var buscado = (pedido ?? string.Empty).Trim().Trim('«', '»', '"');
        if (buscado.Length == 0)
        {
            return null;
        }
        // A 32-hex-digit request is tried as an id first. If it is not one of the person's live
        // files, it still falls through to name matching.
        if (buscado.Length == 32 && buscado.All(Uri.IsHexDigit))
        {
            var porId = Leer(buscado, alias, usuario);
            if (porId is not null)
            {
                return (buscado, porId);
            }
        }

        var charla = string.IsNullOrWhiteSpace(sesion) ? null : sesion.Trim();
        bool DeLaCharla(Resumen r) => charla is not null && string.Equals(r.Sesion, charla, StringComparison.Ordinal);
        // Matching ignores case and also tries the name without its extension, so "informe"
        // matches "Informe.PDF".
        bool Exacto(Resumen r) => r.Nombre.Equals(buscado, StringComparison.OrdinalIgnoreCase)
            || System.IO.Path.GetFileNameWithoutExtension(r.Nombre).Equals(buscado, StringComparison.OrdinalIgnoreCase);
        bool Parcial(Resumen r) => r.Nombre.Contains(buscado, StringComparison.OrdinalIgnoreCase);

        var fichas = Fichas(alias, usuario);
        // The criteria are tried in this order: exact in this chat, partial in this chat, exact
        // anywhere, partial anywhere. Within each one, Fichas is newest first, so the newest match
        // wins. Without a session, the first two criteria match nothing.
        var criterios = new Func<Resumen, bool>[]
        {
            r => DeLaCharla(r) && Exacto(r),
            r => DeLaCharla(r) && Parcial(r),
            Exacto,
            Parcial
        };
        foreach (var criterio in criterios)
        {
            foreach (var resumen in fichas.Where(criterio))
            {
                // A listed disk entry can lack a readable .bin, in which case Leer returns null
                // and the next candidate is tried.
                var archivo = Leer(resumen.Id, alias, usuario);
                if (archivo is not null)
                {
                    return (resumen.Id, archivo);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Los nombres de los archivos subidos en esa charla; sin sesión no hay ninguno.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> NombresDeLaCharla(string alias, string usuario, string? sesion)
    {
        if (!string.IsNullOrWhiteSpace(sesion))
        {
            // The session is trimmed before comparing, and names that differ only in case are
            // reported once.
            return Fichas(alias, usuario).Where(f => string.Equals(f.Sesion, sesion.Trim(), StringComparison.Ordinal))
                .Select(f => f.Nombre).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        return new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Todo lo que la persona tiene vigente, saliendo de memoria y del disco por igual, lo más reciente primero.
    /// </summary>
    private System.Collections.Generic.List<Resumen> Fichas(string alias, string usuario)
    {
        var ahora = DateTime.UtcNow;
        // Memory entries are collected first, and their ids go into vistos so the same file read
        // from disk is skipped.
        var depositados = _archivos
            .Where(p => ahora - p.Value.Creado < Vida && EsDe(p.Value, alias, usuario))
            .Select(p => new Resumen(p.Key, p.Value.Nombre, p.Value.Sesion, p.Value.Creado))
            .ToList();
        var vistos = depositados.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // Take runs before the duplicate check, so ids already in memory count toward the 200.
        // Older disk files beyond that are missing from listings and name searches, but Leer still
        // finds them by id.
        foreach (var id in IdsEnDisco(alias, usuario).Take(MaxFichas))
        {
            if (!vistos.Add(id))
            {
                continue;
            }
            var ficha = LeerFicha(alias, usuario, id);
            if (ficha is not null && ahora - ficha.Creado < Vida)
            {
                depositados.Add(new Resumen(id, ficha.Nombre, ficha.Sesion, ficha.Creado));
            }
        }
        return depositados.OrderByDescending(r => r.Creado).ToList();
    }

    /// <summary>
    /// Only the metadata is read, not the .bin. IO, JSON and access errors yield null, and other
    /// exceptions propagate.
    /// </summary>
    private static Ficha? LeerFicha(string alias, string usuario, string id)
    {
        try
        {
            var ruta = System.IO.Path.Combine(Carpeta(alias, usuario), id + ".json");
            return System.IO.File.Exists(ruta)
                ? JsonSerializer.Deserialize<Ficha>(System.IO.File.ReadAllText(ruta))
                : null;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException or System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Un archivo se consigue por su id, solo si es de la persona. Mientras no venza su vida es recuperable de disco
    /// aunque ya no esté en memoria.
    /// </summary>
    public Archivo? Leer(string id, string alias, string usuario)
    {
        // A memory hit is final: if it is expired or belongs to someone else, the result is null
        // and disk is not consulted.
        if (_archivos.TryGetValue(id, out var en_memoria))
        {
            return DateTime.UtcNow - en_memoria.Creado < Vida && EsDe(en_memoria, alias, usuario) ? en_memoria : null;
        }

        return LeerDeDisco(id, alias, usuario);
    }

    /// <summary>
    /// This returns the 20 newest live files with their data. Memory ids are excluded before Take,
    /// so up to 20 disk files are loaded, and each one may be cached again.
    /// </summary>
    public IReadOnlyList<(string Id, Archivo Archivo)> DeLaPersona(string alias, string usuario)
    {
        var vistos = _archivos
            .Where(p => DateTime.UtcNow - p.Value.Creado < Vida && EsDe(p.Value, alias, usuario))
            .Select(p => (p.Key, p.Value))
            .ToList();
        // Lo que ya no está en memoria pero sigue en disco también cuenta como vigente.
        foreach (var id in IdsEnDisco(alias, usuario).Where(id => vistos.All(p => p.Key != id)).Take(MaxRecientes))
        {
            var archivo = LeerDeDisco(id, alias, usuario);
            if (archivo is not null)
            {
                vistos.Add((id, archivo));
            }
        }
        return vistos.OrderByDescending(p => p.Value.Creado).Take(MaxRecientes).ToList();
    }

    private static bool EsDe(Archivo archivo, string alias, string usuario) =>
        string.Equals(archivo.Alias, alias.Trim(), StringComparison.OrdinalIgnoreCase)
        && string.Equals(archivo.Usuario, usuario.Trim(), StringComparison.OrdinalIgnoreCase);

    // Tope por persona, en memoria y en disco: lo que rebasa cae primero sobre lo más viejo. El guardar siempre pasa.
    private const long MaxBytesPorUsuario = 50L * 1024L * 1024L;
    /// <summary>
    /// The disk cap of 300 MiB is separate from the 50 MiB memory cap. MaxRecientes bounds
    /// DeLaPersona, and MaxFichas bounds the metadata reads in Fichas.
    /// </summary>
    private const long MaxBytesEnDiscoPorUsuario = 300L * 1024L * 1024L;
    private const int MaxRecientes = 20;
    private const int MaxFichas = 200;
    private void Purgar(string alias, string usuario, long nuevos)
    {
        var ahora = DateTime.UtcNow;
        // This first sweep drops every person's entries older than four hours from memory only,
        // and their disk copies remain until Vida runs out. Enumerating a ConcurrentDictionary
        // while removing from it does not throw.
        foreach (var par in _archivos)
        {
            if (ahora - par.Value.Creado >= VidaEnMemoria)
            {
                _archivos.TryRemove(par.Key, out _);
            }
        }

        var deLaPersona = _archivos.Where(p => EsDe(p.Value, alias, usuario)).OrderBy(p => p.Value.Creado).ToList();
        // For example, 40 MiB held plus 15 MiB new is 55 MiB, so the oldest entries go until the
        // total is at most 50. Removing a 10 MiB file leaves 45.
        var total = deLaPersona.Sum(p => (long)p.Value.Datos.Length) + nuevos;
        foreach (var par in deLaPersona)
        {
            if (total <= MaxBytesPorUsuario)
            {
                break;
            }
            _archivos.TryRemove(par.Key, out _);
            total -= par.Value.Datos.Length;
        }

        // El mismo barrido sobre el disco: lo vencido de todos y el tope de tamaño solo en la carpeta de la persona.
        RalbeTiaPropuestaStore.PurgarCarpeta(Raiz(), Vida);
        PurgarCarpetaDelUsuario(alias, usuario, nuevos);
    }

    /// <summary>
    /// Age here is the file's write time, not Creado, and only .bin sizes are counted. The paired
    /// .json is deleted too. Any exception ends the sweep silently and leaves the rest.
    /// </summary>
    private static void PurgarCarpetaDelUsuario(string alias, string usuario, long nuevos)
    {
        try
        {
            var carpeta = Carpeta(alias, usuario);
            if (!System.IO.Directory.Exists(carpeta))
            {
                return;
            }
            var archivos = new System.IO.DirectoryInfo(carpeta).GetFiles("*.bin").OrderBy(f => f.LastWriteTimeUtc).ToList();
            var total = archivos.Sum(f => f.Length) + nuevos;
            foreach (var archivo in archivos)
            {
                if (total <= MaxBytesEnDiscoPorUsuario)
                {
                    break;
                }
                total -= archivo.Length;
                archivo.Delete();
                System.IO.File.Delete(System.IO.Path.ChangeExtension(archivo.FullName, ".json"));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The .bin is written before the .json, and every failure is swallowed. LeerDeDisco needs both
    /// files, so a pair left half-written is not read back.
    /// </summary>
    private static void Escribir(string id, Archivo archivo)
    {
        try
        {
            var carpeta = Carpeta(archivo.Alias, archivo.Usuario);
            System.IO.Directory.CreateDirectory(carpeta);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(carpeta, id + ".bin"), archivo.Datos);
            System.IO.File.WriteAllText(System.IO.Path.Combine(carpeta, id + ".json"),
                JsonSerializer.Serialize(new Ficha(archivo.Nombre, archivo.ContentType, archivo.Creado,
                    archivo.Version, archivo.Sesion, archivo.Cambio, archivo.Receta)));
        }
        catch
        {
        }
    }

    private Archivo? LeerDeDisco(string id, string alias, string usuario)
    {
        // Only 32-hex-digit ids are combined into a path, and any other id returns null without
        // touching disk.
        if (id.Length != 32 || !id.All(Uri.IsHexDigit))
        {
            return null;
        }
        try
        {
            var carpeta = Carpeta(alias, usuario);
            var ruta_ficha = System.IO.Path.Combine(carpeta, id + ".json");
            var ruta_datos = System.IO.Path.Combine(carpeta, id + ".bin");
            if (!System.IO.File.Exists(ruta_ficha) || !System.IO.File.Exists(ruta_datos))
            {
                return null;
            }
            var ficha = JsonSerializer.Deserialize<Ficha>(System.IO.File.ReadAllText(ruta_ficha));
            if (ficha is null || DateTime.UtcNow - ficha.Creado >= Vida)
            {
                return null;
            }
            var archivo = new Archivo(alias.Trim(), usuario.Trim(), ficha.Nombre, ficha.ContentType,
                System.IO.File.ReadAllBytes(ruta_datos), ficha.Creado)
            {
                Version = Math.Max(1, ficha.Version), Sesion = ficha.Sesion, Cambio = ficha.Cambio, Receta = ficha.Receta
            };
            // Only entries younger than four hours are cached again, which matches the window
            // after which Purgar evicts them. This caching does not go through the memory cap.
            if (DateTime.UtcNow - ficha.Creado < VidaEnMemoria)
            {
                _archivos[id] = archivo;
            }
            return archivo;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This lists the .json names, newest write first. ToList runs inside the try, so listing
    /// errors yield an empty sequence.
    /// </summary>
    private static IEnumerable<string> IdsEnDisco(string alias, string usuario)
    {
        try
        {
            var carpeta = Carpeta(alias, usuario);
            return System.IO.Directory.Exists(carpeta)
                ? new System.IO.DirectoryInfo(carpeta).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => System.IO.Path.GetFileNameWithoutExtension(f.Name)).ToList()
                : new System.Collections.Generic.List<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string Raiz() =>
        System.IO.Path.Combine(Comunes.FuncionesComunes.PUBLIC_PATH, "ralbetia", "archivos");

    /// <summary>
    /// Each alias and user gets its own subfolder, and the trimmed values pass through
    /// UsuariosIAPreviaStore.Seguro before being joined.
    /// </summary>
    private static string Carpeta(string alias, string usuario) =>
        System.IO.Path.Combine(Raiz(), UsuariosIAPreviaStore.Seguro(alias.Trim()), UsuariosIAPreviaStore.Seguro(usuario.Trim()));

    /// <summary>
    /// This is the JSON shape of the metadata. Its defaults let a record lacking those properties
    /// deserialize with Version 1 and null texts.
    /// </summary>
    private sealed record Ficha(string Nombre, string ContentType, DateTime Creado, int Version = 1, string? Sesion = null,
        string? Cambio = null, string? Receta = null);

    /// <summary>
    /// This is a listing row without the data bytes, so ranking and matching can run before any
    /// .bin is read.
    /// </summary>
    private sealed record Resumen(string Id, string Nombre, string? Sesion, DateTime Creado);
}
