using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SabioAPI.Services.Configuration;

/// <summary>
/// Escritura atómica de la configuración del servidor, con respaldo y contra escrituras concurrentes.
/// <br/>
/// Escribe a un temporal y reemplaza de un saque, así nunca queda un archivo a medio escribir ante un
/// apagón o un reinicio en plena escritura.
/// <br/>
/// Agrega un respaldo del contenido anterior (para "Revertir") y una versión por hash del contenido (para
/// detectar, en el guardado siguiente, que el archivo cambió por debajo: dos administradores, o un cambio
/// hecho por fuera con un editor, pisarían el trabajo del otro).
/// </summary>
public static class AtomicConfigWriter
{
    /// <summary>
    /// Los permisos POSIX del archivo: lectura y escritura sólo para el dueño (la API), que guarda ahí
    /// llaves y contraseñas.
    /// </summary>
    private const UnixFileMode PermisosDelDueno = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private static readonly object EscrituraLock = new();

    /// <summary>
    /// Dónde queda el respaldo del contenido anterior: un solo archivo, al lado del original, con el
    /// contenido previo a la última escritura que cambió algo.
    /// </summary>
    public static string RutaRespaldo(string path) => path + ".bak";

    /// <summary>
    /// La VERSIÓN de un archivo de configuración: los primeros 16 de su SHA-256. Cadena vacía si el archivo
    /// no existe.
    /// </summary>
    public static string LeerVersion(string path)
    {
        if (!File.Exists(path))
            return string.Empty;

        lock (EscrituraLock)
            return CalcularVersion(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Escribe el archivo de forma atómica. Antes de escribir nada valida que el contenido sea JSON.
    /// Si el contenido es igual al que ya está, no escribe. Antes del reemplazo guarda el contenido
    /// anterior en <see cref="RutaRespaldo"/> (si <paramref name="conRespaldo"/>).<br/>
    /// <br/>
    /// `versionEsperada` es la versión de la lectura: si no es vacía y el archivo ya no tiene ese hash,
    /// lanza <see cref="ConflictoVersionException"/> sin tocar el disco.
    /// </summary>
    public static Resultado Escribir(string path, string contenido, string? versionEsperada = null, bool conRespaldo = true)
    {
        JToken.Parse(contenido);

        lock (EscrituraLock)
        {
            var existia = File.Exists(path);
            var contenidoActual = existia ? File.ReadAllBytes(path) : null;

            if (!string.IsNullOrEmpty(versionEsperada) && existia
                && CalcularVersion(contenidoActual!) != versionEsperada)
            {
                throw new ConflictoVersionException(
                    "El archivo cambió en el servidor desde que lo abriste. " +
                     "Recargá la configuración y volvé a aplicar tus cambios.");
            }

            var nuevo = new UTF8Encoding(false).GetBytes(contenido);

            if (contenidoActual is not null && contenidoActual.AsSpan().SequenceEqual(nuevo))
                return new Resultado(Escrito: false, Version: CalcularVersion(contenidoActual));

            // El respaldo solo del archivo realmente modificado: ya se comprobó arriba que difiere.
            if (contenidoActual is not null && conRespaldo)
            {
                File.Delete(RutaRespaldo(path));
                File.WriteAllBytes(RutaRespaldo(path), contenidoActual);
            }

            Grabar(path, nuevo);

            return new Resultado(Escrito: true, Version: CalcularVersion(nuevo));
        }
    }

    /// <summary>
    /// Reemplaza el archivo con un contenido ya conocido, sin validar ni respaldar nada: es el "Revertir"
    /// (volver al respaldo).
    /// </summary>
    public static void Reescribir(string path, byte[] contenido)
    {
        lock (EscrituraLock)
            Grabar(path, contenido);
    }

    /// <summary>
    /// Deja el archivo de configuración sólo para la API: en Windows con una regla de control total para
    /// el usuario de la API; en el resto con lectura y escritura sólo para el dueño.<br/>
    /// <br/>
    /// Si no se le pueden dar (por ejemplo, porque el archivo es de otro usuario), lo vuelve a crear con
    /// el mismo contenido, de modo que pase a ser de la API, y deja un aviso en el log.
    /// </summary>
    public static void DejarConPermisosDelDueno(string path)
    {
        lock (EscrituraLock)
        {
            if (!File.Exists(path) || DarPermisosDelDueno(path))
                return;

            var contenido = File.ReadAllBytes(path);
            Grabar(path, contenido);

            if (TienePermisosDelDueno(path))
            {
                var aviso = "[Configuración] {Archivo} era de otro usuario y la API no le podía dar permisos: se volvió a crear " +
                    "con la API de dueña, la única que lo lee y escribe.";
                Log.Warning(aviso, Path.GetFileName(path));
            }
            else
            {
                var aviso = "[Configuración] No se le pudieron dar a la API los permisos de {Archivo}: el administrador de " +
                    "archivos puede no poder guardarlo.";
                Log.Warning(aviso, Path.GetFileName(path));
            }
        }
    }

    /// <summary>
    /// Escribe en un temporal con flush y lo mueve sobre el destino: nunca queda un archivo a medias si se
    /// corta la luz. Si no se puede crear o mover el temporal, escribe encima del archivo. Al final intenta
    /// dejarlo sólo para la API. Se llama dentro del EscrituraLock.
    /// </summary>
    private static void Grabar(string path, byte[] contenido)
    {
        var carpeta = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(carpeta))
            Directory.CreateDirectory(carpeta);

        var pathTemporal = path + ".tmp";

        try
        {
            try
            {
                using (var stream = new FileStream(pathTemporal, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(contenido);
                    stream.Flush(flushToDisk: true);
                }
            }
            catch (UnauthorizedAccessException)
            {
                EscribirEncima(path, contenido);
                return;
            }

            // Reemplaza el destino en la misma carpeta. Si el sistema niega el reemplazo (por ejemplo, en
            // Windows con el archivo abierto por otro proceso), se escribe encima.
            try
            {
                File.Move(pathTemporal, path, overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                EscribirEncima(path, contenido);
            }
        }
        finally
        {
            if (File.Exists(pathTemporal))
                File.Delete(pathTemporal);

            DarPermisosDelDueno(path);
        }
    }

    /// <summary>
    /// El fallback de <see cref="Grabar"/>: reescribe el contenido encima del mismo archivo, recortándolo
    /// al largo nuevo.
    /// </summary>
    private static void EscribirEncima(string path, byte[] contenido)
    {
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        stream.Write(contenido);
        stream.SetLength(contenido.Length);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Deja el archivo sólo para la API, si no lo está ya.
    /// </summary>
    /// <returns>
    /// true si el archivo no existe, ya tenía esos permisos o se le pudieron dar; false si el sistema
    /// lo negó.
    /// </returns>
    private static bool DarPermisosDelDueno(string path)
    {
        try
        {
            if (!File.Exists(path) || TienePermisosDelDueno(path))
                return true;

            if (OperatingSystem.IsWindows())
            {
                var archivo = new FileInfo(path);
                var seguridad = FileSystemAclExtensions.GetAccessControl(archivo);
                seguridad.AddAccessRule(new FileSystemAccessRule(Dueno, FileSystemRights.FullControl, AccessControlType.Allow));
                FileSystemAclExtensions.SetAccessControl(archivo, seguridad);
            }
            else
            {
                File.SetUnixFileMode(path, PermisosDelDueno);
            }

            return true;
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// ¿Es el archivo sólo de la API? Fuera de Windows, lectura y escritura sólo para el dueño; en Windows,
    /// una regla de control total para el usuario de la API.
    /// </summary>
    private static bool TienePermisosDelDueno(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return File.GetUnixFileMode(path) == PermisosDelDueno;
        }

        return DuenoTieneControlTotal(path);
    }

    [SupportedOSPlatform("windows")]
    private static bool DuenoTieneControlTotal(string path)
    {
        var seguridad = FileSystemAclExtensions.GetAccessControl(new FileInfo(path));
        var dueno = Dueno;

        foreach (FileSystemAccessRule regla in seguridad.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (regla.AccessControlType == AccessControlType.Allow && regla.IdentityReference.Equals(dueno)
                && (regla.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>El SID del usuario con el que corre la API.</summary>
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier Dueno => WindowsIdentity.GetCurrent().User!;

    /// <summary>
    /// La versión de un contenido: los primeros 16 caracteres de su SHA-256, suficientes para distinguir
    /// dos versiones y cortos de leer en un JSON.
    /// </summary>
    private static string CalcularVersion(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();

    /// <summary>
    /// El resultado de una escritura: si el contenido en disco cambió o no, y la versión que quedó.
    /// </summary>
    public readonly record struct Resultado(
        bool Escrito,
        string Version);

    /// <summary>
    /// Se lanza cuando el archivo cambió desde la versión con la que se lo leyó.
    /// </summary>
    public sealed class ConflictoVersionException(
        string message)
        : Exception(message);
}
