using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda
{
    /// <summary>Archivos adjuntos de un evento en el disco.
    /// Se guardan bajo <c>PUBLIC_PATH/agenda-archivos/{empresa}/{carpeta}/</c>: cada
    /// empresa tiene su carpeta y cada evento la suya, identificada por su número.</summary>
    internal static class AgendaArchivos
    {
        /// <summary>Tamaño máximo de cada archivo (10 MB).</summary>
        private const long BytesMaxArchivo = 10485760L;

        /// <summary>Cuántos archivos puede tener un evento.</summary>
        private const int MaxArchivosPorEvento = 5;

        /// <summary>Tamaño máximo de todos los archivos de un evento juntos (20 MB).</summary>
        private const long BytesMaxArchivosEvento = 20971520L;

        /// <summary>Raíz de todos los adjuntos de agenda, colgando de <c>PUBLIC_PATH</c>.</summary>
        private static string Raiz => Path.Combine(FuncionesComunes.PUBLIC_PATH, "agenda-archivos");

        /// <summary>La carpeta de un evento. La forman el <c>alias</c> de la empresa, ya
        /// limpio, y el número de carpeta, nunca un nombre que mande el usuario: así no se
        /// puede salir de su propia carpeta ni entrar en la de otra empresa.</summary>
        private static string Carpeta(string alias, int carpeta)
            => Path.Combine(Raiz, Seguro(alias), carpeta.ToString());

        /// <summary>Qué archivos tiene un evento, leídos del disco y ordenados por fecha de
        /// creación.</summary>
        public static List<AgendaArchivoDTO> Listar(string alias, int carpeta)
        {
            // Zero or negative numbers never belong to a saved event, so they give an empty list
            // without touching the disk.
            if (carpeta <= 0) return new List<AgendaArchivoDTO>();
            string dir = Carpeta(alias, carpeta);
            if (!Directory.Exists(dir)) return new List<AgendaArchivoDTO>();
            return new DirectoryInfo(dir).GetFiles()
                .OrderBy(f => f.CreationTimeUtc)
                .Select(f => new AgendaArchivoDTO { Nombre = f.Name, Bytes = f.Length })
                .ToList();
        }

        /// <summary>Guarda un archivo en la carpeta del evento. Devuelve un mensaje con el
        /// motivo si se rechaza (tipo, tamaño, muchos archivos) y <c>null</c> si queda bien.
        /// Además del tamaño declarado en <paramref name="largo"/>, cuenta lo que de verdad
        /// se copia.</summary>
        public static async Task<string?> GuardarAsync(string alias, int carpeta, string nombre,
            Stream contenido, long largo, CancellationToken ct)
        {
            string? archivo = NombreSeguro(nombre);
            if (archivo == null) return "El archivo no tiene un nombre válido.";

            string ext = Path.GetExtension(archivo).ToLowerInvariant();
            if (!AgendaReglas.ExtensionesArchivo.Contains(ext))
                return "Ese tipo de archivo no se puede adjuntar (" + (ext.Length > 0 ? ext : "sin extensión") +
                       "). Van documentos, planillas, imágenes, texto o comprimidos.";

            if (largo <= 0) return "El archivo está vacío.";
            if (largo > BytesMaxArchivo)
                return "Cada archivo puede pesar hasta " + AgendaReglas.NombreTamano(BytesMaxArchivo) + ".";

            var actuales = Listar(alias, carpeta);
            // The check uses the files already on disk, so the fifth upload is accepted and the
            // sixth is refused.
            if (actuales.Count >= MaxArchivosPorEvento)
                return $"Hasta {MaxArchivosPorEvento} archivos por evento.";
            // The total uses the declared size, so an upload that reports less than it sends is
            // only stopped later by the per-file copy limit.
            if (actuales.Sum(a => a.Bytes) + largo > BytesMaxArchivosEvento)
                return "Entre todos los archivos pueden pesar hasta " +
                       AgendaReglas.NombreTamano(BytesMaxArchivosEvento) + ".";

            string dir = Carpeta(alias, carpeta);
            Directory.CreateDirectory(dir);

            // Un nombre que ya esté, en vez de pisar lo de antes y quedarse sin nada.
            string destino = Path.Combine(dir, archivo);
            int copia = 2;
            while (File.Exists(destino))
            {
                // A taken report.pdf becomes report (2).pdf, then report (3).pdf, keeping the
                // lowercased extension.
                destino = Path.Combine(dir, Path.GetFileNameWithoutExtension(archivo) + " (" + copia + ")" + ext);
                copia++;
            }

            // Hay que copiar de verdad y contar para cortar en 10 MB: el tamaño declarado
            // puede no coincidir con lo que llega.
            // Al pasarse se borra el archivo a medio hacer y se rechaza.
            bool pasado = false;
            // CreateNew fails rather than overwrite if another upload claimed the same name after
            // the loop above picked it.
            await using (var fs = new FileStream(destino, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int leido;
                // A cancelled token or a failing stream throws out of here; the partial file is
                // closed and deleted before the exception goes on.
                try
                {
                    while ((leido = await contenido.ReadAsync(buffer, ct)) > 0)
                    {
                        total += leido;
                        // The chunk that crosses the limit is never written, so the partial file stays
                        // at or under 10 MB before it is deleted.
                        if (total > BytesMaxArchivo) { pasado = true; break; }
                        await fs.WriteAsync(buffer.AsMemory(0, leido), ct);
                    }
                }
                catch
                {
                    await fs.DisposeAsync();
                    File.Delete(destino);
                    throw;
                }
            }
            if (!pasado) return null;

            // The writer is already disposed at this point, so the file handle is closed and the
            // delete can go ahead.
            File.Delete(destino);
            return "Cada archivo puede pesar hasta " + AgendaReglas.NombreTamano(BytesMaxArchivo) + ".";
        }

        /// <summary>Ruta de un archivo ya guardado. <c>null</c> si el nombre se sale de su
        /// carpeta (barras, <c>..</c>) o el archivo no existe.</summary>
        public static string? Ruta(string alias, int carpeta, string nombre)
        {
            if (carpeta <= 0 || string.IsNullOrWhiteSpace(nombre)) return null;
            string dir = Path.GetFullPath(Carpeta(alias, carpeta));
            // Only the last segment of the name is kept, and GetFullPath resolves any remaining
            // dots so that the prefix check below compares real absolute paths.
            string ruta = Path.GetFullPath(Path.Combine(dir, Path.GetFileName(nombre)));
            // The trailing separator matters: without it a sibling folder whose name merely starts
            // with this folder's number, such as 12 against 123, would pass the check.
            if (!ruta.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return null;
            return File.Exists(ruta) ? ruta : null;
        }

        /// <summary>Borra un archivo. <c>false</c> si no estaba allí.</summary>
        public static bool Borrar(string alias, int carpeta, string nombre)
        {
            string? ruta = Ruta(alias, carpeta, nombre);
            if (ruta == null) return false;
            File.Delete(ruta);
            return true;
        }

        /// <summary>Borra la carpeta entera de un evento y lo que tenga dentro. Un fallo de
        /// disco aquí solo se anota en el log: los ficheros, como mucho, quedan donde
        /// estaban.</summary>
        public static void BorrarCarpeta(string alias, int carpeta)
        {
            if (carpeta <= 0) return;
            try
            {
                string dir = Carpeta(alias, carpeta);
                // The recursive delete removes every file inside, and any other exception besides
                // IOException still reaches the caller.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (IOException ex)
            {
                Comunes.MyLogger.logger.Warning(ex, "Agenda · no se pudo borrar la carpeta de archivos {Carpeta} (empresa {Alias})", carpeta, alias);
            }
        }

        /// <summary>Los archivos de un evento ya cargados en memoria, para mandarlos por
        /// mail. Si todos juntos pasan del tope, no los lleva.</summary>
        public static async Task<List<AgendaAdjunto>> ParaMailAsync(string alias, int carpeta, long tope, CancellationToken ct)
        {
            var archivos = Listar(alias, carpeta);
            // It is all or nothing: if the total exceeds the limit, no file is attached, not even
            // the small ones.
            if (archivos.Count == 0 || archivos.Sum(a => a.Bytes) > tope)
                return new List<AgendaAdjunto>();

            var adjuntos = new List<AgendaAdjunto>();
            foreach (var a in archivos)
            {
                // Each name is checked again through Ruta, so a file removed after listing is
                // skipped instead of failing the read.
                string? ruta = Ruta(alias, carpeta, a.Nombre);
                if (ruta != null) adjuntos.Add(new AgendaAdjunto(a.Nombre, await File.ReadAllBytesAsync(ruta, ct), null));
            }
            return adjuntos;
        }

        /// <summary>Deja un nombre inocuo: sin el camino que mandó el usuario, sin caracteres
        /// raros y sin ningún intento de salir de su carpeta. <c>null</c> si no
        /// queda nada válido.</summary>
        private static string? NombreSeguro(string? nombre)
        {
            string limpio = Path.GetFileName(nombre ?? string.Empty).Trim();
            char[] invalidos = Path.GetInvalidFileNameChars();
            // Trimming spaces and dots after filtering stops names made only of dots from
            // surviving as a base name.
            limpio = new string((limpio.Where(c => !invalidos.Contains(c) && !char.IsControl(c)).ToArray())).Trim(' ', '.');

            string baseNombre = Path.GetFileNameWithoutExtension(limpio);
            // A name such as .pdf has an empty base and is rejected, even though its extension is
            // allowed.
            if (string.IsNullOrWhiteSpace(baseNombre)) return null;
            // Only the base is cut to 80 characters, and the extension is appended afterwards so
            // that the type check still sees it.
            if (baseNombre.Length > 80) baseNombre = baseNombre.Substring(0, 80);
            return baseNombre + Path.GetExtension(limpio);
        }

        /// <summary>Deja limpio el alias de la empresa antes de usarlo en un camino: solo
        /// letras, dígitos, guiones y guiones bajos.</summary>
        private static string Seguro(string alias)
        {
            var limpio = new string((alias ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            // An alias with no allowed characters falls back to a shared folder name rather than
            // the root itself.
            return limpio.Length > 0 ? limpio : "sin-alias";
        }
    }
}
