/*
 * Result of sending mail as an account, with Incierto kept apart from both NoSalio and Salio.
 */
namespace SabioAPI.Services.Agenda.Mail
{
    public enum AgendaEnvioCuenta
    {
        NoSalio = 0,
        Salio = 1,
        Incierto = 2,
    }
}
