using Comunes;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Lee la conversación de un ticket con el hilo COMPLETO del canal.
///
/// Lo que dice el CANAL en ese ciclo se suma a lo que ya tiene el ticket, sin repetir
/// lo que el ticket ya trae.
/// </summary>
public static class CrmConversacionTicket
{
    /// <summary>Mensajes del ticket junto con el hilo completo del canal, del ciclo entero.</summary>
    public static async Task<List<MensajeChatDTO>> LeerAsync(
        ICRMTicketsService tickets, IBandejaWhatsAppService bandeja, string alias,
        TicketDetalleDTO detalle, CancellationToken ct = default)
    {
        List<MensajeChatDTO> delTicket = await tickets.ObtenerMensajesAsync(detalle.Numero);

        // Sin canal al que ir (ya cerrado, o un registro sin contacto), el ticket
        // es lo único que hay: no se inventa nada.
        if (detalle.Cerrado || detalle.CuentaNumint <= 0 || string.IsNullOrWhiteSpace(alias))
        {
            return delTicket;
        }

        try
        {
            List<MensajeChatDTO> delCanal =
                await bandeja.ObtenerMensajesDelCicloAsync(alias, detalle.CuentaNumint, ct);

            return Unir(delTicket, delCanal);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // El canal es un extra: si no responde, queda el ticket ya cargado. Nunca
            // se debe dejar de mostrar la conversación por esto.
            MyLogger.logger.Warning(ex,
                "[CRM] No se pudo leer el canal del ticket #{Ticket}: queda lo del CRM",
                detalle.Numero);

            return delTicket;
        }
    }

    /// <summary>
    /// Junta el ticket con lo que el canal tiene y que el ticket no trae.
    ///
    /// Manda EL TICKET: un mensaje que ya está en el CRM no se toca aunque en el canal
    /// se repita; las notas internas del canal no entran; y todo va ordenado por fecha
    /// y, a igual fecha, por número.
    /// </summary>
    public static List<MensajeChatDTO> Unir(
        List<MensajeChatDTO> delTicket, IReadOnlyList<MensajeChatDTO> delCanal)
    {
        if (delCanal is null || delCanal.Count <= 0)
        {
            return delTicket;
        }

        // Only non-blank provider ids are indexed, compared exactly, so a blank id never matches
        // by id.
        HashSet<string> ids = delTicket
            .Select(m => m.PlatformMessageId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);

        List<MensajeChatDTO> sumar = delCanal
            .Where(m => !m.EsNotaInterna && !EstaEnElTicket(m, delTicket, ids))
            .ToList();

        if (sumar.Count == 0)
        {
            // The ticket list itself is returned, in its original order and unsorted.
            return delTicket;
        }

        // Los que vienen solo del canal no tienen número en el CRM: van con 0.
        foreach (MensajeChatDTO m in sumar)
        {
            // This changes the channel's own objects, not copies. With number 0, a channel-only
            // message sorts ahead of any ticket message that has the same time.
            m.Numero = 0;
        }

        // A message without a date sorts as DateTime.MinValue, so it comes first.
        return delTicket
            .Concat(sumar)
            .OrderBy(m => m.FechaHora ?? DateTime.MinValue)
            .ThenBy(m => m.Numero)
            .ToList();
    }

    /// <summary>
    /// Ya está si trae el mismo id de proveedor, o si es el mismo texto con menos de
    /// dos minutos de diferencia.
    /// </summary>
    private static bool EstaEnElTicket(
        MensajeChatDTO delCanal, List<MensajeChatDTO> delTicket, HashSet<string> ids)
    {
        if (!string.IsNullOrWhiteSpace(delCanal.PlatformMessageId)
            && ids.Contains(delCanal.PlatformMessageId))
        {
            return true;
        }

        string? texto = delCanal.Texto?.Trim();

        // Text match ignores the ticket's internal notes and needs both dates; two null texts
        // count as equal. The window is inclusive, so messages 120 seconds apart still match and
        // 121 seconds apart do not.
        return delTicket.Any(t => !t.EsNotaInterna
                                  && string.Equals(t.Texto?.Trim(), texto, StringComparison.Ordinal)
                                  && t.FechaHora is { } a
                                  && delCanal.FechaHora is { } b
                                  && (a - b).Duration() <= MismoMensaje);
    }

    private static readonly TimeSpan MismoMensaje = TimeSpan.FromMinutes(2);
}
