/*
 * Settings for the agenda feature: an on/off switch, the portal address that account-connection
 * flows may return to and that calendar links are built from, and a nested VideollamadasConfig
 * holding the video-call provider registrations.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// La Agenda: recordatorios personales, alertas del CRM, automatizaciones y cuentas conectadas.
    /// </summary>
    public class AgendaConfig
    {
        /// <summary>
        /// Defaults to false, so the feature stays off until it is configured.
        /// </summary>
        [DisplayAttribute(Name = "Habilitar la Agenda")]
        [Description("Habilita la Agenda (recordatorios, alertas del CRM y automatizaciones). Apagada, no aparece en el portal y no salen sus avisos; los envíos de Cubos OLAP siguen igual. Apagarla no borra nada.")]
        public bool Enabled { get; set; } = false;

        [DisplayAttribute(Name = "Dirección del portal")]
        [Description("Dirección del portal (ej: https://portal.empresa.com). Al conectar una cuenta de Google, Microsoft o Zoom sólo se vuelve a este portal, así el permiso no puede terminar en otro sitio. También arma los links del calendario. Vacía = sólo portales del mismo dominio que la API (portal.empresa.com con api.empresa.com): cargarla si el portal está en otro dominio.")]
        public string UrlPortal { get; set; } = string.Empty;

        /// <summary>
        /// Initialized inline, so a fresh instance never holds a null nested object, even when the
        /// configuration omits the section.
        /// </summary>
        [Description("Videollamadas: la aplicación registrada en Google, Microsoft y Zoom para que cada usuario conecte su cuenta y las reuniones se creen solas. Vacías, se crean a mano y se pega el link.")]
        public VideollamadasConfig Videollamadas { get; set; } = new VideollamadasConfig();
    }
}
