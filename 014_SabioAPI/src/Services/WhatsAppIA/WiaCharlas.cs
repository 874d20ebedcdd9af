using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using QuataTia.DTOs.WhatsAppIA;

namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// Lo que se dijeron un contacto y el asistente de una línea, los últimos días.
/// Sin esto cada mensaje llegaba solo y el asistente respondía sin saber de qué
/// se hablaba — típico de WhatsApp, donde la charla va en ráfagas seguidas.
/// Archivo propio de la línea y el contacto.
/// </summary>
public sealed class WiaCharlas
{
    /// <summary>
    /// One file per line and contact holds this; it is rewritten whole on every turn.
    /// </summary>
    public sealed class Charla
    {
        public List<Mensaje> Mensajes { get; set; } = new();
        public DateTime UltimoEntrante { get; set; }
    }

    /// <summary>
    /// De is "contacto" or "asistente"; Cuando is local time, compared against DateTime.Now.
    /// </summary>
    public sealed record Mensaje(string De, string Texto, DateTime Cuando);

    /// <summary>Tope de mensajes que se guardan por charla.</summary>
    private const int MaxMensajes = 30;
    /// <summary>De esto para atrás se olvidan — un contacto que escribe una semana
    ///   después es otra conversación.</summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Semaphores are added per alias, line and contact and never removed, so the map grows with
    /// every new contact.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _candados = new(StringComparer.Ordinal);

    /// <summary>El mismo contacto escribe en ráfaga: dos turnos a la vez se pisan
    ///   la charla. Quien reacciona en serie no cruza.</summary>
    public SemaphoreSlim Candado(string alias, string lineaId, string contacto) =>
        _candados.GetOrAdd($"{alias}|{lineaId}|{contacto}", _ => new SemaphoreSlim(1, 1));

    /// <summary>La charla reciente, para el prompt — más viejo primero.</summary>
    public List<WiaMensajeDTO> Historial(string alias, string lineaId, string contacto)
    {
        // A missing or unreadable file yields an empty chat, so the prompt simply starts without
        // history.
        var charla = Leer(alias, lineaId, contacto);
        // Messages older than seven days are filtered here, not deleted; they stay in the file
        // until trimmed by MaxMensajes.
        var desde = DateTime.Now - Vigencia;
        return charla.Mensajes
            .Where(m => m.Cuando >= desde)
            .Select(m => new WiaMensajeDTO { De = m.De, Texto = m.Texto })
            .ToList();
    }

    /// <summary>Registra el mensaje que llegó y la respuesta que se mandó. Sin
    ///   respuesta (silencio, contacto bloqueado) guarda solo el entrante — esa
    ///   parte también es la conversación.</summary>
    public void Sumar(string alias, string lineaId, string contacto, string entrante, string respuesta)
    {
        // Read-modify-write: callers must hold Candado for this contact, or two turns can each
        // read the old file and one write is lost.
        var charla = Leer(alias, lineaId, contacto);
        var ahora = DateTime.Now;
        // The incoming message is always stored, even when the reply is empty.
        charla.Mensajes.Add(new Mensaje("contacto", entrante, ahora));
        if (!string.IsNullOrWhiteSpace(respuesta))
        {
            charla.Mensajes.Add(new Mensaje("asistente", respuesta, ahora));
        }

        // Keeps the newest 30 in order; with 29 stored plus a pair added, 31 become 30 and the
        // oldest is dropped.
        charla.Mensajes = charla.Mensajes.TakeLast(MaxMensajes).ToList();
        charla.UltimoEntrante = ahora;

        // Only IOException is caught; the in-memory change is discarded anyway, so a failed write
        // just loses this turn from history.
        try
        {
            var archivo = Archivo(alias, lineaId, contacto);
            Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
            File.WriteAllText(archivo, JsonSerializer.Serialize(charla, Json));
        }
        catch (IOException ex)
        {
            MyLogger.logger.Warning(ex,
                "WhatsApp IA: no se pudo guardar la charla de {Alias}", alias);
        }
    }

    /// <summary>Conversaciones y último movimiento de una línea, por los archivos.
    ///   Una sola pasada: lo usan el listado y su detalle.</summary>
    public (int Conversaciones, DateTime? UltimaActividad) Actividad(string alias, string lineaId, DateTime desde)
    {
        // Must build the same folder as Archivo, or the count stops matching the files written.
        var carpeta = Path.Combine(
            FuncionesComunes.PUBLIC_PATH, "whatsapp-ia", Seguro(alias), "charlas");
        if (!Directory.Exists(carpeta))
        {
            return (0, null);
        }

        var conversaciones = 0;
        DateTime? ultima = null;
        // The pattern relies on the "{line}-{contact}.json" naming; a line id that is a prefix of
        // another plus "-" would also match its files.
        foreach (var archivo in Directory.EnumerateFiles(carpeta, $"{Seguro(lineaId)}-*.json"))
        {
            // Activity is the file's write time, so any Sumar counts, including turns with no
            // reply.
            var escrito = File.GetLastWriteTime(archivo);
            if (escrito >= desde)
            {
                conversaciones++;
            }

            // Ultima takes every file, not only those since desde, so it can be older than desde.
            if (ultima is null || escrito > ultima)
            {
                ultima = escrito;
            }
        }

        return (conversaciones, ultima);
    }

    private Charla Leer(string alias, string lineaId, string contacto)
    {
        try
        {
            var archivo = Archivo(alias, lineaId, contacto);
            return File.Exists(archivo)
                ? JsonSerializer.Deserialize<Charla>(File.ReadAllText(archivo), Json) ?? new Charla()
                : new Charla();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Mejor una charla vacía que un turno que no contesta.
            return new Charla();
        }
    }

    /// <summary>
    /// Ids reduced to empty strings collide on the same file for every such contact.
    /// </summary>
    private static string Archivo(string alias, string lineaId, string contacto) =>
        Path.Combine(FuncionesComunes.PUBLIC_PATH, "whatsapp-ia", Seguro(alias),
            "charlas", $"{Seguro(lineaId)}-{Seguro(contacto)}.json");

    /// <summary>Los ids vienen de la URL y del webhook: nada de eso llega al nombre
    ///   del archivo tal cual — ni "..", ni una barra, ni un carácter raro.</summary>
    private static string Seguro(string texto) =>
        new(texto.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
}
