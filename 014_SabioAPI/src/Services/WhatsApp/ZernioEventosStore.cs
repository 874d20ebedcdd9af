using System.Security.Cryptography;
using System.Text;
using Comunes;

namespace SabioAPI.Services.WhatsApp;

public record EventoZernioPendiente(string Alias, string Id, byte[] Cuerpo);

/// <summary>
/// La bandeja de entrada de los eventos de Zernio. El evento se guarda en disco antes de procesarse
/// y el worker lo levanta después, de modo que sobrevive reinicios de la app.
/// Un número por carpeta, para no compartir cuello entre conexiones.
/// </summary>
public class ZernioEventosStore : IZernioEventosStore
{
    private const string ArchivoAlias = "_alias";

    private readonly object _lock = new();
    private readonly string _raiz;

    private const int TopeIntentos = 8;
    private static readonly TimeSpan MemoriaProcesados = TimeSpan.FromDays(4);
    private static readonly TimeSpan VidaPendiente = TimeSpan.FromDays(4);

    public ZernioEventosStore() : this("zernio-eventos") { }

    protected ZernioEventosStore(string carpeta)
    {
        _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, carpeta);
        Directory.CreateDirectory(_raiz);
    }

    private string Carpeta(string alias)
    {
        // Trimmed and lowercased so that differently capitalized aliases share one folder; the
        // original text is kept in _alias because the folder name may be a hash.
        var limpio = alias.Trim().ToLowerInvariant();
        var dir = Path.Combine(_raiz, NombreSeguro(limpio));
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ArchivoAlias), limpio);
        }
        return dir;
    }

    /// <summary>
    /// La carpeta guarda un derivado (hex o el alias tal cual si ya es seguro), de modo que el alias
    /// real se recupera del archivo <c>_alias</c>; si no existe, se usa el nombre de la carpeta.
    /// </summary>
    private static string AliasDe(DirectoryInfo carpeta)
    {
        var archivo = Path.Combine(carpeta.FullName, ArchivoAlias);
        return File.Exists(archivo) ? File.ReadAllText(archivo).Trim() : carpeta.Name;
    }

    public int CantidadPendientes(string alias)
    {
        try
        {
            // Builds the path without creating the folder, so asking about an unknown alias leaves
            // no empty folder behind.
            var dir = Path.Combine(_raiz, NombreSeguro(alias.Trim().ToLowerInvariant()));
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pend").Length : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Guarda el evento durable. Si ya existe como procesado, falla o pendiente, el duplicado se
    /// rechaza sin tocar la marca de antigüedad original.
    /// </summary>
    public bool Guardar(string alias, string eventoId, byte[] cuerpo)
    {
        var dir = Carpeta(alias);
        var nombre = NombreSeguro(eventoId);
        lock (_lock)
        {
            if (File.Exists(Path.Combine(dir, nombre + ".ok"))
                || File.Exists(Path.Combine(dir, nombre + ".error"))
                || BuscarPendiente(dir, nombre) is not null)
                return false;
            // The retry count lives in the file name, so a new event starts at ~0 and a lookup by
            // id must use the "~*" pattern.
            File.WriteAllBytes(Path.Combine(dir, nombre + "~0.pend"), cuerpo);
            return true;
        }
    }

    public void MarcarProcesado(string alias, string eventoId)
    {
        var dir = Carpeta(alias);
        var nombre = NombreSeguro(eventoId);
        lock (_lock)
        {
            if (BuscarPendiente(dir, nombre) is { } p)
                File.Delete(p);
            // The empty .ok file only marks the id as done; Purgar removes it by its write time
            // after four days, and from then on the id is accepted again.
            File.WriteAllBytes(Path.Combine(dir, nombre + ".ok"), []);
        }
    }

    public void MarcarFallido(string alias, string eventoId)
    {
        var dir = Carpeta(alias);
        var nombre = NombreSeguro(eventoId);
        lock (_lock)
        {
            // An id with no pending file, already finished or unknown, is ignored, so a late
            // failure cannot undo an .ok.
            if (BuscarPendiente(dir, nombre) is not { } actual)
                return;
            var intentos = LeerIntentos(actual) + 1;
            // With a cap of 8, the eighth failed attempt moves the file to .error, which Guardar
            // then treats as a duplicate forever.
            if (intentos >= TopeIntentos)
            {
                var destino = Path.Combine(dir, nombre + ".error");
                File.Move(actual, destino, overwrite: true);
                MyLogger.logger.Error(
                    "[Zernio-Eventos] El evento {Evento} de {Alias} falló {Intentos} veces y se apartó en {Ruta} para revisarlo",
                    eventoId, alias, intentos, destino);
                return;
            }
            // Renaming rather than rewriting keeps the body and the original creation time, so the
            // four-day expiry counts from first arrival.
            File.Move(actual, Path.Combine(dir, $"{nombre}~{intentos}.pend"), overwrite: true);
        }
    }

    public IReadOnlyList<EventoZernioPendiente> Pendientes(TimeSpan antiguedad)
    {
        var limite = DateTime.UtcNow - antiguedad;
        var lista = new List<EventoZernioPendiente>();
        foreach (var archivo in new DirectoryInfo(_raiz)
            .GetFiles("*.pend", SearchOption.AllDirectories).OrderBy(a => a.CreationTimeUtc))
        {
            // Files younger than the given age are skipped, so an event just written is left to
            // whoever saved it. Oldest files come first.
            if (archivo.CreationTimeUtc > limite) continue;
            try
            {
                var nombre = Path.GetFileNameWithoutExtension(archivo.Name);
                // Cuts at the last '~' to drop the attempt counter: "abc~3" gives "abc". Sanitized
                // names never contain '~', so the cut is unambiguous.
                nombre = nombre[..nombre.LastIndexOf('~')];
                lista.Add(new EventoZernioPendiente(AliasDe(archivo.Directory!), nombre, File.ReadAllBytes(archivo.FullName)));
            }
            catch (IOException) { }
        }
        return lista;
    }

    public void Purgar()
    {
        var ahora = DateTime.UtcNow;
        lock (_lock)
        {
            foreach (var archivo in new DirectoryInfo(_raiz).GetFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    if (archivo.Name == ArchivoAlias) continue;
                    // .ok files expire by their write time, while .pend files expire by creation
                    // time, which renames preserve. .error files are never purged.
                    if (archivo.Extension == ".ok" && ahora - archivo.LastWriteTimeUtc > MemoriaProcesados)
                        archivo.Delete();
                    else if (archivo.Extension == ".pend" && ahora - archivo.CreationTimeUtc > VidaPendiente)
                    {
                        MyLogger.logger.Warning(
                            "[Zernio-Eventos] El evento {Archivo} quedó {Dias} días sin procesar y se descarta",
                            archivo.Name, (int)(ahora - archivo.CreationTimeUtc).TotalDays);
                        archivo.Delete();
                    }
                }
                catch (IOException) { }
            }
        }
    }

    private static string? BuscarPendiente(string carpeta, string nombre)
        => Directory.GetFiles(carpeta, nombre + "~*.pend").FirstOrDefault();

    /// <summary>
    /// Lee el contador de intentos del nombre del archivo (<c>id~2.pend</c> → 2).
    /// </summary>
    private static int LeerIntentos(string ruta)
    {
        var nombre = Path.GetFileNameWithoutExtension(ruta);
        return int.TryParse(nombre[(nombre.LastIndexOf('~') + 1)..], out var n) ? n : 0;
    }

    /// <summary>El identificador llega de fuera y no es confiable: se sanea.</summary>
    private static string NombreSeguro(string eventoId)
    {
        // Ids of 1 to 80 ASCII letters, digits, '-' or '_' are used unchanged; anything else,
        // including an empty id, becomes 64 hex characters of its SHA-256.
        if (eventoId.Length > 0 && eventoId.Length <= 80 && eventoId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return eventoId;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(eventoId))).ToLowerInvariant();
    }
}
