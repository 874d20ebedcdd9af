using System.Collections.Concurrent;
using Comunes;
using RalbeTia.Sdk.Multimodal;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Guarda el texto extraído de los adjuntos de una sesión de Selrovik para que se pueda volver a leer.
///
/// El texto se guarda dentro de la siguiente carpeta del repositorio:
///   ralbetia/adjuntos-texto/{alias}/{usuario}/{sessionId}/{nombre}.txt
/// Al guardar, se borran las carpetas de sesión del mismo usuario que llevan más de una semana
/// sin cambios.
/// </summary>
public sealed class TextoDeAdjuntosStore : ITextoDeAdjuntos
{
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(7);

    public void Guardar(string alias, string usuario, string sessionId, string archivo, string texto)
    {
        string carpeta = Carpeta(alias, usuario, sessionId);
        Directory.CreateDirectory(carpeta);
        Directory.SetLastWriteTimeUtc(carpeta, DateTime.UtcNow);
        // Runs on every save, so stale sessions of this user are pruned only when the same user
        // saves again; the current session folder was just created or touched, so it is never old
        // enough to be deleted here.
        BorrarVencidos(Path.GetDirectoryName(carpeta)!);
        File.WriteAllText(Path.Combine(carpeta, Seguro(archivo) + ".txt"), texto, System.Text.Encoding.UTF8);
        // The original name is kept beside the text because Seguro is lossy: different names can
        // map to the same safe name, and Archivos needs the readable name back.
        File.WriteAllText(Path.Combine(carpeta, Seguro(archivo) + ".nombre"), archivo.Trim(), System.Text.Encoding.UTF8);
    }

    public string? Leer(string alias, string usuario, string sessionId, string archivo)
    {
        string ruta = Path.Combine(Carpeta(alias, usuario, sessionId), Seguro(archivo) + ".txt");
        return File.Exists(ruta) ? File.ReadAllText(ruta, System.Text.Encoding.UTF8) : null;
    }

    /// <summary>
    /// Guarda los bytes originales del adjunto en la misma carpeta que el texto extraído,
    /// para que Selrovik pueda reabrir el archivo desde el repositorio.
    /// </summary>
    public void GuardarOriginal(string alias, string usuario, string sessionId, string archivo, byte[] contenido)
    {
        string carpeta = Carpeta(alias, usuario, sessionId);
        Directory.CreateDirectory(carpeta);
        File.WriteAllBytes(Path.Combine(carpeta, Seguro(archivo) + ".original"), contenido);
    }

    public byte[]? LeerOriginal(string alias, string usuario, string sessionId, string archivo)
    {
        string ruta = Path.Combine(Carpeta(alias, usuario, sessionId), Seguro(archivo) + ".original");
        return File.Exists(ruta) ? File.ReadAllBytes(ruta) : null;
    }

    /// <summary>
    /// Newest first by write time; the count is the .txt file size in bytes, which equals
    /// characters only for ASCII text, and is capped at int.MaxValue.
    /// </summary>
    public IReadOnlyList<(string Nombre, int Caracteres)> Archivos(string alias, string usuario, string sessionId)
    {
        string carpeta = Carpeta(alias, usuario, sessionId);
        if (!Directory.Exists(carpeta)) return Array.Empty<(string, int)>();
        return Directory
            .EnumerateFiles(carpeta, "*.txt")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Select(t =>
            {
                string ruta = Path.ChangeExtension(t, ".nombre");
                // Without a .nombre file, the safe name is shown instead of the original.
                string nombre = File.Exists(ruta) ? File.ReadAllText(ruta, System.Text.Encoding.UTF8) : Path.GetFileNameWithoutExtension(t);
                return (nombre, (int)Math.Min(int.MaxValue, new FileInfo(t).Length));
            })
            .ToList();
    }

    private static void BorrarVencidos(string carpetaUsuario)
    {
        foreach (var sesion in Directory.EnumerateDirectories(carpetaUsuario))
        {
            try
            {
                // The age is the folder's last write time, which changes when files in it are
                // added or removed, not when they are overwritten.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(sesion) > Vigencia) Directory.Delete(sesion, true);
            }
            catch (IOException iex)
            {
                MyLogger.logger.Warning(iex, "Selrovik: no se pudo borrar el texto vencido de adjuntos {Carpeta}", sesion);
            }
        }
    }

    private static string Carpeta(string alias, string usuario, string sessionId)
        => Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "adjuntos-texto", Seguro(alias), Seguro(usuario), Seguro(sessionId));

    /// <summary>
    /// Nombre seguro para el sistema de archivos: mismo texto, mismo nombre, para que lo que se
    /// guarda se pueda volver a leer con el nombre original.
    /// </summary>
    private static string Seguro(string raw)
    {
        // Empty or whitespace names all map to "_", so they share one file.
        string s = (raw ?? "").Trim();
        if (s.Length == 0) return "_";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s) sb.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.' or '@' ? ch : '_');
        // Lowercasing makes names that differ only in case share the same file, for example
        // "Informe.PDF" and "informe.pdf".
        string r = sb.ToString().ToLowerInvariant();
        return r.Trim('.').Length == 0 ? new string('_', r.Length) : r;
    }
}
