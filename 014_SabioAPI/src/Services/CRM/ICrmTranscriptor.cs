/*
 * A single void call that names an item by alias, ticket number and detail number, and returns
 * nothing to await.
 */
namespace SabioAPI.Services.CRM;

public interface ICrmTranscriptor
{
    void Encolar(string alias, int ticketNumero, int detalleNumero);
}
