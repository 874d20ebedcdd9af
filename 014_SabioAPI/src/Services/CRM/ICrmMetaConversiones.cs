/*
 * Two void calls: one on a ticket's stage change and one on a completed click by conversation.
 */
namespace SabioAPI.Services.CRM
{
    public interface ICrmMetaConversiones
    {
        void AlCambiarEtapa(string alias, int ticket);

        void AlCompletarClic(string alias, string conversacion);
    }
}
