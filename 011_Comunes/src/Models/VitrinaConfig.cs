/*
 * Settings for the public read-only showcase that the landing page opens without a user login: an
 * on flag that defaults to off, the portal to open it in, and limits on session length, entries
 * per hour per address, requests per minute per session, and sessions open at once.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Vitrina: la landing abre, sin usuario y en sólo lectura, las empresas vitrina_{rubro}
    /// de este servidor.
    /// </summary>
    public class VitrinaConfig
    {
        [DisplayAttribute(Name = "Vitrina habilitada")]
        [Description("Prende la vitrina: la landing puede abrir, sin usuario y en sólo lectura, las empresas vitrina_{rubro} de este servidor.")]
        public bool Habilitada { get; set; }

        /// <summary>
        /// Empty falls back to the demo stack's front address, PlaygroundStackConfig.UrlFront.
        /// </summary>
        [DisplayAttribute(Name = "Portal de la vitrina")]
        [Description("Dirección del portal donde se abre la vitrina (el portal que usa esta API). Vacía: el portal de demos del Playground (Settings:Playground:Stack:UrlFront).")]
        public string UrlPortal { get; set; } = "";

        [DisplayAttribute(Name = "Minutos de sesión")]
        [Description("Minutos que dura la sesión de un visitante de la vitrina.")]
        public int MinutosSesion { get; set; } = 120;

        /// <summary>
        /// Counted per source address. With the default 20, the 21st entry within an hour is
        /// refused.
        /// </summary>
        [DisplayAttribute(Name = "Entradas por hora y dirección")]
        [Description("Cuántas veces por hora puede entrar a la vitrina una misma dirección.")]
        public int EntradasPorHora { get; set; } = 20;

        [DisplayAttribute(Name = "Pedidos por minuto y sesión")]
        [Description("Cuántos pedidos por minuto puede hacerle a la API una sesión de vitrina. Cuida el Firebird del servidor.")]
        public int PedidosPorMinuto { get; set; } = 300;

        /// <summary>
        /// With the defaults, 60 sessions at 300 requests a minute each can reach 18000 requests
        /// per minute. Once 60 sessions are open, the landing reports the demo as full.
        /// </summary>
        [DisplayAttribute(Name = "Sesiones a la vez")]
        [Description("Cuántas sesiones de vitrina puede haber a la vez en este servidor. Pasado el tope, la landing avisa que la demo está completa.")]
        public int MaxSesiones { get; set; } = 60;
    }
}
