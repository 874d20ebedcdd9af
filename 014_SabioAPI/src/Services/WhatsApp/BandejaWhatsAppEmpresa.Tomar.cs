using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp;

internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
{
    /// <summary>
    /// Takes a waiting chat for an agent: links it to a contact account, opens or reuses its ticket
    /// and claims it. Failures come back in Error rather than as exceptions.
    /// </summary>
    public async Task<ResponderChatResultDTO> TomarAsync(
        string alias, string chatId, int agenteNumero, CancellationToken ct = default)
    {
        if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias))
        {
            return new ResponderChatResultDTO
            {
                Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). " +
                        "Se configura en CRM → Canales."
            };
        }

        using var scope = _scopeFactory.CreateScope();
        var zernio = Zernio(scope.ServiceProvider);
        var ticketsService = scope.ServiceProvider.GetRequiredService<ICRMTicketsService>();

        // The chat is looked up in the hydrated inbox, so hydration must run before BuscarPorChat
        // or a real chat could read as missing.
        await AsegurarHidratadoAsync(zernio, forzar: false, ct);

        var chat = BuscarPorChat(chatId);
        if (chat == null)
        {
            return new ResponderChatResultDTO
            {
                Error = "El chat no está en la bandeja. Refrescá la pantalla e intentá de nuevo."
            };
        }

        // The index is refreshed so a phone number already tied to an account in the CRM is found
        // before any new account is created.
        var indiceCrm = await ObtenerIndiceAsync(alias, forzar: true, ct);
        var numeroExistente = _vinculos.ObtenerCuenta(alias, chat.Clave);
        if (numeroExistente == null
            && chat.Telefono != null
            && indiceCrm.CuentasPorTelefono.TryGetValue(
                TelefonoWhatsApp.CanonizarDelCanal(chat.Telefono), out var cuentaPorTelefono))
        {
            numeroExistente = cuentaPorTelefono.Item1;
        }

        // The per-chat lock is taken only after the reads above, so two agents taking the same
        // chat run the writes below one at a time; the link is read again under it, so the second
        // one reuses the account the first one linked while it waited.
        using var candado = await _candadosChat.TomarAsync(chat.Clave, ct);
        numeroExistente ??= _vinculos.ObtenerCuenta(alias, chat.Clave);

        // Both flags are cleared and persisted before the ticket work, so the chat leaves the
        // waiting state even if a later step returns an error.
        chat.EsperaAtencion = false;
        chat.Rechazado = false;
        PersistirSnapshot();

        // A known account number, from the link or the phone index, is reused directly; only
        // without one is the account looked up or created by phone.
        var numero = numeroExistente is > 0
                     ? numeroExistente.Value
                     : await ticketsService.BuscarOCrearCuentaContactoAsync(
                         alias, TelefonoWhatsApp.DelCanal(chat.Telefono), chat.Nombre);

        _vinculos.Vincular(alias, chat.Clave, numero);

        var (numeroTicket, ticketCreado) = await ticketsService.ObtenerOCrearTicketDeChatAsync(
            alias, numero, agenteNumero, chat.Nombre, NombrePlataforma(chat.Plataforma),
            chat.Origen, ClasificacionDe(scope.ServiceProvider, chat),
            chat.ConversacionId, IdEnLaRed(chat));

        // A non-null notice means the ticket is not free, so nothing is carried over and no change
        // is published.
        var aviso = await ticketsService.ReclamarSiLibreAsync(numeroTicket, agenteNumero);
        if (aviso != null)
        {
            return new ResponderChatResultDTO { Error = aviso };
        }

        // Unanswered messages are carried over only into a ticket created just now, so a reused
        // ticket does not get them twice.
        if (ticketCreado)
        {
            await ArrastrarMensajesSinResponderAsync(
                alias, ticketsService, zernio, chat, numeroTicket, numero, ct);
        }

        await PublicarCambioAsync(alias, chat, ct);

        return new ResponderChatResultDTO
        {
            TicketNumero = numeroTicket,
            CuentaNumint = numero,
            TicketCreado = ticketCreado
        };
    }
}
