/*
 * Settings for the SaaS sign-up flow, shared by the central server and the SaaS servers; each
 * description says which side reads each field. A shared key pairs the two sides, and when it is
 * empty the feature is off on this API. The captcha secret and URL validate each registration.
 * BaseModelo names the Postgres template copied for every new company, which then gets a trial of
 * DiasDePrueba days. The article and price fields place the account in the billing plan.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Ibis (SaaS): a cada empresa que se registra en la landing se le copia una base de
    /// Postgres propia desde la base modelo, con sus días de prueba.
    /// </summary>
    public class IbisConfig
    {
        /// <summary>
        /// Must be identical on the central server and on each SaaS server. An empty value switches
        /// the feature off for this API.
        /// </summary>
        [DisplayAttribute(Name = "Clave entre Ibis y la central")]
        [Description("Clave compartida entre la central y los servidores de Ibis: con ella el servidor le pide a la central que registre y lea cuentas. Larga y al azar; la misma en los dos lados. Vacía: Ibis apagado en esta API.")]
        public string ClaveCentral { get; set; } = "";

        /// <summary>
        /// UrlMiCuenta is read by the central server and UrlPortal by the SaaS server. Both are
        /// stored without a trailing slash.
        /// </summary>
        [DisplayAttribute(Name = "Dirección de Mi cuenta")]
        [Description("Dirección de Mi cuenta de Ibis (por ejemplo https://cuenta.saas.example), sin barra final: ahí llevan los enlaces de los mails de confirmación y de aviso. La usa la central.")]
        public string UrlMiCuenta { get; set; } = "";

        [DisplayAttribute(Name = "Dirección del portal")]
        [Description("Dirección del portal de Ibis (por ejemplo https://app.saas.example), sin barra final: ahí lleva «Entrar a Ibis» desde Mi cuenta. La usa el servidor de Ibis.")]
        public string UrlPortal { get; set; } = "";

        [DisplayAttribute(Name = "Secreto del captcha")]
        [Description("Clave secreta del captcha de Cloudflare (Turnstile) con que el servidor de Ibis valida cada registro de la landing. Vacía: el registro no se acepta.")]
        public string CaptchaSecreto { get; set; } = "";

        /// <summary>
        /// Defaults to the captcha provider's public verification endpoint. Change it only in a
        /// test environment with no internet access.
        /// </summary>
        [DisplayAttribute(Name = "Validación del captcha")]
        [Description("Dirección donde se valida el captcha. Es la de Cloudflare; sólo se cambia en un entorno de prueba sin salida a internet.")]
        public string CaptchaUrl { get; set; } = "https://challenges.cloudflare.com/turnstile/v0/siteverify";

        /// <summary>
        /// Only the database name is set here. The host and user come from the Playground Postgres
        /// settings (PlaygroundPostgresConfig).
        /// </summary>
        [DisplayAttribute(Name = "Base modelo")]
        [Description("Base modelo de Ibis en Postgres (cli_…): de ella se copia la base de cada empresa nueva. El servidor y el usuario son los de Playground:Postgres.")]
        public string BaseModelo { get; set; } = "cli_modelo";

        [DisplayAttribute(Name = "Días de prueba")]
        [Description("Días que dura la prueba gratis de una empresa nueva.")]
        public int DiasDePrueba { get; set; } = 14;

        [DisplayAttribute(Name = "Responder a")]
        [Description("Casilla a la que llegan las respuestas a los mails que manda Ibis (confirmación del registro, avisos). La usa la central.")]
        public string MailRespuesta { get; set; } = "";

        /// <summary>
        /// Empty means new accounts are not added to the billing plan.
        /// </summary>
        [DisplayAttribute(Name = "Artículo de Ibis")]
        [Description("Código del artículo de la empresa de Sabio con que se factura Ibis: es el renglón del cliente en su plan de facturación (DETPLANESFAC). Vacío: la cuenta no entra al plan de facturación. Lo usa la central.")]
        public string Articulo { get; set; } = "";

        /// <summary>
        /// A decimal, so the amount carries no floating-point rounding. The default 300000 is a
        /// monthly price in pesos before VAT.
        /// </summary>
        [DisplayAttribute(Name = "Precio del plan")]
        [Description("Precio por mes del plan de Ibis, en pesos y sin IVA: el monto del renglón en el plan de facturación. Lo usa la central.")]
        public decimal Precio { get; set; } = 300000;

        /// <summary>
        /// Copied into each new company as that company's own key. Empty means new companies start
        /// without AI.
        /// </summary>
        [DisplayAttribute(Name = "Clave de Anthropic para empresas nuevas")]
        [Description("Clave de Anthropic de Ibis: se le carga a cada empresa nueva como propia, para que tenga a Claudia. Vacía: la empresa nace sin IA. La usa el servidor de Ibis.")]
        public string ClaveAnthropic { get; set; } = "";
    }
}
