/*
 * Carries the fields of a password change: who the user is, the user type, the current password
 * and the new one.
 */
using Newtonsoft;

namespace Comunes.Models.Cuentas { 
    public class CambioClaveModel
    {
        public string Alias { get; set; }

        public string NombreOMail { get; set; }

        public int TipoUsuario { get; set; }

        public string ClaveActual { get; set; }

        public string ClaveNueva { get; set; }
    }
}
