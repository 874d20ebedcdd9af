using Comunes;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using System.Security.Principal;


namespace SabioAPI.Services.Agenda.Mail
{
    /// <summary>
    /// Contract for the agenda mail service; it declares no members.
    /// </summary>
    public partial interface IAgendaMailService
    {

    }
}
