using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;

namespace SabioAPI.Services.Playground;

/// <summary>Las subidas de backups: cada archivo queda en la carpeta de trabajo con un identificador al azar y, a su lado, un .json con el nombre original, quién lo subió, la hora y el tamaño declarado.</summary>
public static class PlaygroundSubidas
{
    public const string Prefijo = "_fabrica_subido_";
    private static readonly Regex IdValido = new(@"^[a-f0-9]{32}\.(zip|fbk|gz)$", RegexOptions.Compiled);
    // Colgado, se borra solo vencida la vigencia
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(2);

    public sealed class Ficha
    {
        public string Nombre { get; set; } = "";
        public string Usuario { get; set; } = "";
        public DateTime Inicio { get; set; }
        public bool Completa { get; set; }
        /// <summary>Lo que quien subió el archivo dice que pesa; con eso se mide el espacio que hace falta para armarlo.</summary>
        public long Tamano { get; set; }
    }
    // El margen de disco para restaurar y desempaquetar una subida grande
    private const long Margen = 1024L * 1024 * 1024;

    /// <summary>Abre dónde va el archivo que el usuario está subiendo. Revisa el espacio libre antes de abrirlo.</summary>
    public static string? Abrir(string carpeta, string nombre, string usuario, long tamano, out string error)
    {
        var extension = Path.GetExtension(nombre ?? "").ToLowerInvariant();
        if (extension is not (".zip" or ".fbk" or ".gz"))
        {
            error = "El backup tiene que ser un .zip o un .fbk.";
            return null;
        }
        // A zero or negative declared size skips the space check entirely, as does an unknown
        // free-space figure.
        if (tamano > 0 && PlaygroundRutas.EspacioLibre(carpeta) is { } libre && libre < tamano + Margen)
        {
            error = $"No entra en el disco del servidor: el backup pesa {PlaygroundRutas.Gb(tamano)} y hay {PlaygroundRutas.Gb(libre)} libres.";
            return null;
        }
        error = null;
        var id = Guid.NewGuid().ToString("N") + extension;
        var ruta = Path.Combine(PlaygroundRutas.Trabajo(carpeta), Prefijo + id);
        // The empty file is created before its .json, so Ruta can find the upload from the first
        // moment.
        File.Create(ruta).Dispose();
        // A name ending in .fbk.gz is stored without the .gz, so later searches by name match the
        // .fbk.
        var final = nombre.EndsWith(".fbk.gz", StringComparison.OrdinalIgnoreCase) ? nombre[..^3] : nombre;
        // Negative declared sizes are stored as zero, which later makes the space estimate use the
        // file's real length.
        Grabar(ruta, new Ficha { Nombre = Path.GetFileName(final), Usuario = usuario, Inicio = DateTime.Now, Tamano = Math.Max(0, tamano) });
        return id;
    }

    /// <summary>La ruta de la subida con ese identificador; el identificador se revisa con un patrón antes de armar la ruta con él.</summary>
    public static string? Ruta(string carpeta, string id)
    {
        // Only 32 lowercase hex characters plus one allowed extension pass, so the id cannot carry
        // path separators or "..".
        if (!IdValido.IsMatch(id ?? "")) return null;
        var ruta = Path.Combine(PlaygroundRutas.Trabajo(carpeta), Prefijo + id);
        return File.Exists(ruta) ? ruta : null;
    }

    public static Ficha? Leer(string ruta)
    {
        try { return File.Exists(ruta + ".json") ? JsonSerializer.Deserialize<Ficha>(File.ReadAllText(ruta + ".json")) : null; }
        catch (Exception ex) { MyLogger.logger.Warning(ex, "Playground: no se pudo leer la ficha de la subida {Ruta}", ruta); return null; }
    }

    /// <summary>Cuánto le falta al disco de la carpeta para armar la base de una subida: el backup y la base que sale de él viven juntos un rato.</summary>
    public static string? FaltaLugarParaArmar(string carpeta, string ruta)
    {
        try
        {
            long fuentes;
            // Only the .fbk and .gbk entries count, by their uncompressed length, so other files
            // packed in the zip add nothing to the estimate.
            if (ruta.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(ruta);
                fuentes = zip.Entries.Where(e => e.Name.EndsWith(".fbk", StringComparison.OrdinalIgnoreCase) || e.Name.EndsWith(".gbk", StringComparison.OrdinalIgnoreCase)).Sum(e => e.Length);
            }
            else fuentes = Leer(ruta)?.Tamano is > 0 and { } declarado ? declarado : new FileInfo(ruta).Length;
            // A 2 GB backup needs 2 × 9 / 2 = 9 GB plus the 1 GB margin, 10 GB in all; integer
            // division rounds the half-byte down.
            var necesario = fuentes * 9 / 2 + Margen;
            // Free space is only compared when it could be measured, so an unknown free-space
            // figure never blocks the restore.
            if (PlaygroundRutas.EspacioLibre(carpeta) is not { } libre || libre >= necesario) return null;
            return $"Para armar la base hacen falta unos {PlaygroundRutas.Gb(necesario)} libres en el disco de las bases y hay {PlaygroundRutas.Gb(libre)}: "
                + $"el backup tiene {PlaygroundRutas.Gb(fuentes)} sin comprimir y la base restaurada ocupa unos {PlaygroundRutas.Gb(fuentes * 17 / 10)}, que se copia mientras se arma.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Si no se pudo medir, que intente de todos modos.
            MyLogger.logger.Warning(ex, "Playground: no se pudo medir lo que ocupa armar la subida {Ruta}", ruta);
            return null;
        }
    }

    public static void Completar(string ruta)
    {
        // An upload without a readable .json still gets marked complete, with its stored name as
        // the original and no user, so Buscar never returns it for anyone.
        var ficha = Leer(ruta) ?? new Ficha { Nombre = Path.GetFileName(ruta), Inicio = DateTime.Now };
        ficha.Completa = true;
        Grabar(ruta, ficha);
    }

    /// <summary>La última subida completa de este usuario cuyo nombre, con o sin extensión, coincide con el buscado; sin nombre buscado, la última de todas.</summary>
    public static (string seguro, Ficha ficha)? Buscar(string carpeta, string usuario, string nombre)
    {
        var buscado = (nombre ?? "").Trim();
        // Files with the prefix but no .json yield a null entry and are dropped by the Completa
        // filter.
        return Directory.GetFiles(PlaygroundRutas.Trabajo(carpeta), Prefijo + "*")
            .Where(r => !r.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .Select(r => (ruta: r, ficha: Leer(r)))
            .Where(x => x.ficha is { Completa: true } f
                && string.Equals(f.Usuario, usuario, StringComparison.OrdinalIgnoreCase)
                && (buscado.Length == 0
                    || string.Equals(f.Nombre, buscado, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileNameWithoutExtension(f.Nombre), buscado, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.ficha!.Inicio)
            .Select(x => ((string seguro, Ficha ficha)?)(x.ruta, x.ficha!))
            .FirstOrDefault();
    }

    /// <summary>El origen a partir del nombre del backup: lo que queda, sin extensiones, antes del primer separador.</summary>
    public static string Origen(string nombre)
    {
        // Both extensions are stripped, so "base_x.fbk.gz" gives "base_x" before splitting, and
        // "base" after.
        var sinExtension = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(nombre ?? ""));
        return sinExtension.Split('_', '-', ' ', '.')[0];
    }

    public static void Borrar(string ruta)
    {
        foreach (var candidato in new[] { ruta, ruta + ".json" })
            if (File.Exists(candidato)) File.Delete(candidato);
    }

    /// <summary>Las subidas que no se tocaron durante la vigencia se borran solas.</summary>
    public static void Podar(string carpeta)
    {
        foreach (var ruta in Directory.GetFiles(PlaygroundRutas.Trabajo(carpeta), Prefijo + "*").Where(r => !r.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            // Age is measured from the last write to the upload itself, not to its .json, so
            // marking it complete does not extend its life.
            try { if (DateTime.Now - File.GetLastWriteTime(ruta) > Vigencia) Borrar(ruta); }
            catch (Exception ex) { MyLogger.logger.Warning(ex, "Playground: no se pudo borrar la subida vieja {Ruta}", ruta); }
        }
    }

    /// <summary>
    /// The record sits beside the upload under the same path plus .json, and is overwritten whole
    /// each time.
    /// </summary>
    private static void Grabar(string ruta, Ficha ficha) => File.WriteAllText(ruta + ".json", JsonSerializer.Serialize(ficha));
}
