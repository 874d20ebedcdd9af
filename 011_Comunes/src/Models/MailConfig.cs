using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Casilla que recibe los mails que manda la API mientras está en prueba.
    /// </summary>
    public class MailConfig
    {
        /// <summary>
        /// Ignored in production; empty sends test mail to the fallback mailbox.
        /// </summary>
        [DisplayAttribute(Name = "Casilla de pruebas")]
        [Description("Casilla que recibe los mails cuando la API está en prueba. Cada programador pone la suya. Vacío usa la casilla de respaldo. En producción no se usa.")]
        public string CasillaPruebas { get; set; } = string.Empty;
    }
}
