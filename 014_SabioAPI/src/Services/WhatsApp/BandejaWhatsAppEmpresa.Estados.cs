/*
 * Keeps each chat's in-memory state in line with its message history and pushes every change to
 * subscribers as a numbered event. SincronizarProyeccionDesdeHistorialAsync copies the latest
 * dated message into a ChatEstado, persists a snapshot and then calls PublicarCambioAsync.
 * PublicarCambioAsync loads the CRM index, raises the shared _version counter and writes the
 * projected chat to each subscriber channel. CompletarNombresAdjuntosAsync fills missing
 * attachment names from CRM detail rows with a single query. ChatSnapshot converts ChatEstado to
 * and from a flat copy.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.WhatsApp {
  internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService {
    /// <summary>
    /// Lleva a la proyección del chat el último mensaje fechado del historial.
    /// Si ya estaba proyectado (mismo texto, hasta 2 s después) no hace nada.
    /// Cuando el mensaje es más nuevo y no cae dentro del silencio, recalcula
    /// la espera de atención según quién lo envió.
    /// </summary>
    private async Task SincronizarProyeccionDesdeHistorialAsync(string alias, ChatEstado estado,
        List<MensajeChatDTO> mensajes, CancellationToken ct) {
      // Only messages with FechaHora count, so a history with no dated message returns at the next
      // line with no change and no event.
      MensajeChatDTO? ultimo = mensajes.LastOrDefault(m => m.FechaHora.HasValue);
      if (ultimo?.FechaHora is not DateTime fechaUltimo) return;
      // Texts are trimmed before an ordinal match. If the stored message is "hola" at 10:00:00, an
      // incoming "hola " at 10:00:01 is skipped, but one at 10:00:03 is processed. An older
      // message with the same text is also skipped.
      bool yaProyectado = estado.UltimoMensajeFecha.HasValue
        && fechaUltimo <= estado.UltimoMensajeFecha.Value.AddSeconds(2)
        && string.Equals((estado.UltimoMensaje ?? string.Empty).Trim(), (ultimo.Texto ?? string.Empty).Trim(),
          StringComparison.Ordinal);
      if (yaProyectado) return;
      // This is computed before the fields are overwritten. An older message still replaces the
      // projection below, but it cannot change EsperaAtencion.
      bool esMasNuevo = !estado.UltimoMensajeFecha.HasValue || fechaUltimo > estado.UltimoMensajeFecha.Value;
      estado.UltimoMensaje = ultimo.Texto;
      estado.UltimoMensajeFecha = ultimo.FechaHora;
      // Only the exact value "agente" marks the message as sent by us. Any other origin, including
      // null, counts as the customer's.
      estado.UltimoMensajeMio = string.Equals(ultimo.OrigenTipo, "agente", StringComparison.Ordinal);
      estado.UltimoMensajeId = ultimo.PlatformMessageId;
      // A message at or before SilenciadoHasta leaves EsperaAtencion as it was.
      if (esMasNuevo
          && (!estado.SilenciadoHasta.HasValue || fechaUltimo > estado.SilenciadoHasta.Value)) {
        // A customer message sets the chat to waiting. An agent reply clears it.
        estado.EsperaAtencion = !estado.UltimoMensajeMio;
      }
      // The snapshot is persisted before subscribers hear of the change.
      PersistirSnapshot();
      await PublicarCambioAsync(alias, estado, ct);
    }

    /// <summary>
    /// A chat is kept while it is waiting for attention or rejected.
    /// </summary>
    private static bool SeConserva(ChatEstado estado) {
      return estado.EsperaAtencion || estado.Rechazado;
    }

    /// <summary>
    /// A null candidate is never newer. A null reference loses to any dated candidate, and equal
    /// dates return false.
    /// </summary>
    private static bool EsFechaMasNueva(DateTime? candidata, DateTime? referencia) {
      if (!candidata.HasValue) return false;
      if (!referencia.HasValue) return true;
      return candidata.Value > referencia.Value;
    }

    private async Task PublicarCambioAsync(string alias, ChatEstado estado, CancellationToken ct) {
      // The index is awaited before the version moves, so a failed lookup publishes nothing.
      IndiceCrm indice = await ObtenerIndiceAsync(alias, true, ct);
      // Each publish raises the shared counter by one before the counter is read into the event.
      Interlocked.Increment(ref _version);
      Publicar(new BandejaEventoDTO {
        Version = Interlocked.Read(ref _version),
        ChatId = estado.Clave,
        Chat = Proyectar(alias, estado, indice)
      });
    }

    private void Publicar(BandejaEventoDTO evento) {
      foreach (Channel<BandejaEventoDTO> canal in _suscriptores.Values) {
        // The TryWrite result is ignored. A channel that refuses the write misses this event, and
        // publishing never waits on a subscriber.
        canal.Writer.TryWrite(evento);
      }
    }

    /// <summary>
    /// Completa el nombre de archivo de los adjuntos que llegan sin él, buscando
    /// el detalle del movimiento CRM asociado a cada mensaje.
    /// </summary>
    private async Task CompletarNombresAdjuntosAsync(string alias, List<MensajeChatDTO> mensajes,
        CancellationToken ct) {
      // Non-text messages with no file name but with a platform id are looked up one by one
      // through _media. Messages whose detail is not found drop out here.
      List<(MensajeChatDTO Mensaje, int? Detalle)> pendientes = mensajes
        .Where(m => m.TipomediaNombre != "texto"
          && string.IsNullOrWhiteSpace(m.NombreArchivo)
          && !string.IsNullOrEmpty(m.PlatformMessageId))
        .Select(m => (Mensaje: m, Detalle: _media.BuscarDetallePorIdMensaje(alias, new[] { m.PlatformMessageId })))
        .Where(x => x.Detalle.HasValue)
        .ToList();
      // No pending attachments means the database is not opened.
      if (pendientes.Count == 0) return;

      try {
        // Distinct keeps the IN list short when several messages point to the same detail.
        List<int> detalles = pendientes.Select(x => x.Detalle!.Value).Distinct().ToList();
        using var db = _dbContextFactory.CreateDbContext(alias);
        Dictionary<int, string> archivos = await db.Crm_Det_Mov_Relaciones.AsNoTracking()
          .Where(d => detalles.Contains(d.Numero) && d.Archivo != null)
          .Select(d => new { d.Numero, d.Archivo })
          .ToDictionaryAsync(d => d.Numero, d => d.Archivo!, ct);
        foreach ((MensajeChatDTO mensaje, int? detalle) in pendientes) {
          // Messages whose detail row has no Archivo keep their empty name.
          if (archivos.TryGetValue(detalle!.Value, out string? archivo)) {
            mensaje.NombreArchivo = archivo;
          }
        }
      } catch (Exception ex) when (ex is not OperationCanceledException) {
        // Any failure other than cancellation is only logged, and the names stay as they were.
        // Cancellation propagates to the caller.
        MyLogger.logger.Warning(ex, "[CRM-Bandeja] No se pudieron completar los nombres de los adjuntos de {Alias}",
          alias);
      }
    }

    private static readonly TimeSpan CicloSinCierre = TimeSpan.FromDays(7);
    private static readonly TimeSpan VigenciaHidratacion = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan VigenciaIndice = TimeSpan.FromSeconds(20);
    /// <summary>
    /// This static dictionary is shared by every instance of the class and uses ordinal keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> LeidoHasta = new(StringComparer.Ordinal);
    private static readonly TimeSpan EsperaAvisoTicket = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Mutable per-chat state. Clave is fixed at creation, and Plataforma starts as "whatsapp".
    /// </summary>
    private sealed class ChatEstado {
      public required string Clave { get; init; }
      public string Plataforma { get; set; } = "whatsapp";
      public string? CuentaProveedor { get; set; }
      public string? ConversacionId { get; set; }
      public string? Telefono { get; set; }
      public string Nombre { get; set; } = string.Empty;
      public string? Origen { get; set; }
      public string? FotoUrl { get; set; }
      public string? UltimoMensaje { get; set; }
      public DateTime? UltimoMensajeFecha { get; set; }
      public bool UltimoMensajeMio { get; set; }
      public string? UltimoMensajeId { get; set; }
      public int SinLeer { get; set; }
      public bool EsperaAtencion { get; set; }
      public DateTime? SilenciadoHasta { get; set; }
      public DateTime? VistoHasta { get; set; }
      public bool Rechazado { get; set; }
      public List<string> PlantillasCiclo { get; set; } = new();
    }

    /// <summary>
    /// SinLeer has no counterpart here, so a state restored through AEstado starts with SinLeer at
    /// 0.
    /// </summary>
    private sealed class ChatSnapshot {
      public string Clave { get; set; } = string.Empty;
      public string? Plataforma { get; set; }
      public string? CuentaProveedor { get; set; }
      public string? ConversacionId { get; set; }
      public string? Telefono { get; set; }
      public string Nombre { get; set; } = string.Empty;
      public string? Origen { get; set; }
      public string? FotoUrl { get; set; }
      public string? UltimoMensaje { get; set; }
      public DateTime? UltimoMensajeFecha { get; set; }
      public bool UltimoMensajeMio { get; set; }
      public string? UltimoMensajeId { get; set; }
      public bool EsperaAtencion { get; set; }
      public DateTime? SilenciadoHasta { get; set; }
      public DateTime? VistoHasta { get; set; }
      public bool Rechazado { get; set; }
      public List<string> PlantillasCiclo { get; set; } = new();

      /// <summary>
      /// PlantillasCiclo is assigned by reference, so the snapshot and the state share the same
      /// list.
      /// </summary>
      public static ChatSnapshot Desde(ChatEstado estado) => new() {
        Clave = estado.Clave, Plataforma = estado.Plataforma, CuentaProveedor = estado.CuentaProveedor,
        ConversacionId = estado.ConversacionId, Telefono = estado.Telefono, Nombre = estado.Nombre, Origen = estado.Origen,
        FotoUrl = estado.FotoUrl, UltimoMensaje = estado.UltimoMensaje, UltimoMensajeFecha = estado.UltimoMensajeFecha,
        UltimoMensajeMio = estado.UltimoMensajeMio, UltimoMensajeId = estado.UltimoMensajeId,
        EsperaAtencion = estado.EsperaAtencion, SilenciadoHasta = estado.SilenciadoHasta, VistoHasta = estado.VistoHasta,
        Rechazado = estado.Rechazado, PlantillasCiclo = estado.PlantillasCiclo ?? new()
      };

      /// <summary>
      /// A blank Plataforma falls back to PlataformaWhatsApp, and a null template list becomes an
      /// empty one.
      /// </summary>
      public ChatEstado AEstado() => new() {
        Clave = Clave, Plataforma = string.IsNullOrWhiteSpace(Plataforma) ? PlataformaWhatsApp : Plataforma!,
        CuentaProveedor = CuentaProveedor, ConversacionId = ConversacionId, Telefono = Telefono, Nombre = Nombre,
        Origen = Origen, FotoUrl = FotoUrl, UltimoMensaje = UltimoMensaje,
        UltimoMensajeFecha = UltimoMensajeFecha, UltimoMensajeMio = UltimoMensajeMio, UltimoMensajeId = UltimoMensajeId,
        EsperaAtencion = EsperaAtencion, SilenciadoHasta = SilenciadoHasta, VistoHasta = VistoHasta, Rechazado = Rechazado,
        PlantillasCiclo = PlantillasCiclo ?? new()
      };
    }

    /// <summary>
    /// Holds CRM lookups for one alias, with Vence set once at creation. The collections are
    /// read-only references but are filled in place.
    /// </summary>
    private sealed class IndiceCrm {
      public int AgenteCanalId { get; set; }
      public DateTime Vence { get; init; }
      public Dictionary<string, (int, string)> CuentasPorTelefono { get; } = new();
      public Dictionary<int, string> NombresPorCuenta { get; } = new();
      public Dictionary<int, (int, string, int)> TicketsAbiertos { get; } = new();
      public Dictionary<int, string> NombresAgentes { get; } = new();
      public HashSet<int> ContactosAgendados { get; } = new();
      public HashSet<string> TelefonosAgendados { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Records which agent holds a chat and until when, with Vence fixed at creation.
    /// </summary>
    private sealed class PresenciaChat {
      public int AgenteNumero { get; init; }
      public DateTime Vence { get; init; }
      public string AgenteNombre { get; init; } = string.Empty;
    }
  }
}
