/*
 * Two-way link between a chat id and an account number, scoped per alias.
 */
namespace SabioAPI.Services.WhatsApp;

public interface IVinculoChatCuentaStore
{
    int? ObtenerCuenta(string alias, string chatId);
    string ObtenerChatId(string alias, int cuentaNumint);
    void Vincular(string alias, string chatId, int cuentaNumint);
}
