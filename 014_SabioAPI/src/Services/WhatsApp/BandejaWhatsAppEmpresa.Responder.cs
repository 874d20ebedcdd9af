using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp;

internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
{
    // ------------------------------------------------------------------
    // Responder — atiende un chat de la bandeja. Arranca el turno del
    // agente si el chat todavía no tiene CRM (clasifica la conversación
    // real y crea el ticket) y entrega la respuesta por la cuenta del
    // chat. Las dos operaciones comparten el candado del chat, así que
    // no se pisan.
    // ------------------------------------------------------------------

    /// <summary>
    /// Responde como agente un chat de la bandeja de la empresa @alias.
    /// Arranca el turno del agente si el chat todavía no tiene CRM
    /// (clasifica la conversación real y crea el ticket) y entrega la
    /// respuesta por la cuenta del chat. Las dos operaciones comparten el
    /// candado del chat, así que no se pisan.
    /// </summary>
    public async Task<ResponderChatResultDTO> ResponderAsync(
        string alias, string chatId, string texto, int agenteNumero,
        string? replyToPlatformMessageId = null, CancellationToken ct = default)
    {
        if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias))
            return new ResponderChatResultDTO { Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." };

        using var scope = _scopeFactory.CreateScope();
        var zernio = Zernio(scope.ServiceProvider);
        var crmService = scope.ServiceProvider.GetRequiredService<ICRMTicketsService>();

        // La cuenta del envío tiene que ser la dueña real del chat: si
        // aún no se sabe, hidratamos para resolverla antes de ubicar el
        // chat y enviar.
        await AsegurarHidratadoAsync(zernio, forzar: false, ct);

        var chat = BuscarPorChat(chatId);
        if (chat == null)
            return new ResponderChatResultDTO { Error = "El chat no está en la bandeja. Refrescá la pantalla e intentá de nuevo." };

        // The index is refreshed here so a phone number the channel just learned can resolve its
        // account.
        var indice = await ObtenerIndiceAsync(alias, forzar: true, ct);
        var cuentaChat = _vinculos.ObtenerCuenta(alias, chat.Clave);
        if (cuentaChat == null && chat.Telefono != null
            && indice.CuentasPorTelefono.TryGetValue(TelefonoWhatsApp.CanonizarDelCanal(chat.Telefono), out var porTel))
            cuentaChat = porTel.Item1;

        // The chat lock is taken only after hydration and the index refresh, so those slow reads
        // don't hold it. Everything from here to the return runs under the lock, which the same
        // chat's turn start also uses. The link is read again under it, so an account linked by
        // another agent while this one waited is reused.
        using var candado = await _candadosChat.TomarAsync(chat.Clave, ct);
        cuentaChat ??= _vinculos.ObtenerCuenta(alias, chat.Clave);
        // This keeps the waiting flag so it can be put back if any later step throws.
        var esperaPrevia = chat.EsperaAtencion;
        try
        {
            chat.EsperaAtencion = false;
            chat.Rechazado = false;
            PersistirSnapshot();

            int cuentaNumint;
            // An account already known from the link or the phone index, with a positive id, is
            // reused. Otherwise the account is found or created from the phone and name.
            if (cuentaChat != null && cuentaChat.Value > 0)
                cuentaNumint = cuentaChat.Value;
            else
            {
                cuentaChat = await crmService.BuscarOCrearCuentaContactoAsync(
                    alias, TelefonoWhatsApp.DelCanal(chat.Telefono), chat.Nombre);
                cuentaNumint = cuentaChat.Value;
            }
            // The link is recorded on every reply, so the next one finds the account without the
            // phone index.
            _vinculos.Vincular(alias, chat.Clave, cuentaNumint);

            var (numero, creado) = await crmService.ObtenerOCrearTicketDeChatAsync(
                alias, cuentaNumint, agenteNumero, chat.Nombre,
                NombrePlataforma(chat.Plataforma), chat.Origen,
                ClasificacionDe(scope.ServiceProvider, chat),
                chat.ConversacionId, IdEnLaRed(chat));

            // A non-null error ends the reply with that message, and nothing is sent.
            var error = await crmService.ReclamarSiLibreAsync(numero, agenteNumero);
            if (error != null) return new ResponderChatResultDTO { Error = error };

            // Earlier unanswered messages are forwarded only when this call created the ticket, so
            // an existing ticket never gets them twice.
            if (creado)
                await ArrastrarMensajesSinResponderAsync(alias, crmService, zernio, chat, numero, cuentaNumint, ct);

            var respuesta = await crmService.EnviarMensajeAgenteAsync(
                numero, texto, agenteNumero, replyToPlatformMessageId: replyToPlatformMessageId);
            await PublicarCambioAsync(alias, chat, ct);
            return new ResponderChatResultDTO
            {
                TicketNumero = numero,
                CuentaNumint = cuentaNumint,
                TicketCreado = creado,
                MotivoNoEntregado = respuesta.Entregado ? null : respuesta.Motivo
            };
        }
        catch
        {
            // On failure the chat goes back to waiting as it was, and the snapshot is persisted
            // again so the restored state survives a restart.
            chat.EsperaAtencion = esperaPrevia;
            PersistirSnapshot();
            throw;
        }
    }

    /// <summary>
    /// Buzones con drop-oldest: un cliente lento no frena al que escribe, y si
    /// pierde eventos no pasa nada, porque los chats siempre se leen completos
    /// por REST y estos eventos solo se usan para refrescar la pantalla.
    /// </summary>
    public async IAsyncEnumerable<BandejaEventoDTO> SuscribirseAsync(string alias, [EnumeratorCancellation] CancellationToken ct)
    {
        Guid id = Guid.NewGuid();
        // The buffer holds MensajesTimeline events. When it is full, the oldest event is dropped
        // so the writer never waits.
        var canal = Channel.CreateBounded<BandejaEventoDTO>(new BoundedChannelOptions(MensajesTimeline)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
        _suscriptores[id] = canal;
        try
        {
            await foreach (var evento in canal.Reader.ReadAllAsync(ct))
                yield return evento;
        }
        finally
        {
            // This runs on cancellation or when the consumer stops enumerating, so dead
            // subscribers don't pile up.
            _suscriptores.TryRemove(id, out _);
            canal.Writer.TryComplete();
        }
    }
}
