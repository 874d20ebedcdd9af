/*
 * Queues reading for one ticket detail, identified by alias, ticket number and detail number, and
 * returns nothing.
 */
namespace SabioAPI.Services.CRM
{
    public interface ICrmComprobantesLector
    {
        void Encolar(string alias, int ticketNumero, int detalleNumero);
    }
}
