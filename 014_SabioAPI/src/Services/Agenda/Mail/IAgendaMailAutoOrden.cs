/*
 * Sorts mail automatically, either for the given message ids in one user's mailbox or across a
 * whole alias.
 */
namespace SabioAPI.Services.Agenda.Mail
{
    public interface IAgendaMailAutoOrden
    {
        Task OrdenarNuevosAsync(string alias, int usuario, string buzon, IReadOnlyCollection<string> ids, CancellationToken ct);
        Task RevisarEmpresaAsync(string alias, CancellationToken ct);
    }
}
