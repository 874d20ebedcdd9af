/*
 * Interface keyed by alias and chat id: one awaited call that yields a boolean, and two void calls
 * that carry text.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM.AgentesIA;

public interface ICrmAgentesIAAtencion
{
    Task<bool> EncolarAsync(string alias, ChatBandejaDTO chat, string? idMensaje);
    void SalienteDelNegocio(string alias, string chatId, string plataforma, string texto, params string[] ids);
    void VaASalir(string alias, string chatId, string texto);
}
