using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Avisos al celular por Firebase Cloud Messaging, con la cuenta de servicio del proyecto de
    /// Firebase. Se carga sólo en la central; en un servidor común queda vacía y los avisos salen
    /// por la central.
    /// </summary>
    public class FcmConfig
    {
        /// <summary>
        /// Set only on the central; empty on a regular server routes notices through the central.
        /// </summary>
        [DisplayAttribute(Name = "Cuenta de servicio")]
        [Description("(sensible) La clave JSON de la cuenta de servicio de Firebase (proyecto PROYECTO_FIREBASE). Se carga sólo en la central. Vacía en un servidor común = los avisos salen por la central.")]
        public string CuentaServicio { get; set; } = string.Empty;
    }
}
