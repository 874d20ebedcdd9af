/*
 * Takes an alias, a user number, an AutomatizacionSelrovikDTO and title and finding strings, with
 * no CancellationToken.
 */
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public interface IAutomatizacionSelrovik
    {
        Task DespertarAsync(string alias, int usuario, AutomatizacionSelrovikDTO selrovik, string titulo, string hallazgo);
    }
}
