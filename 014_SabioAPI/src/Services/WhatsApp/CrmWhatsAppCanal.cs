using SabioAPI.Extensions;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// Ubica al CRM en su canal: WhatsApp, a través de Zernio.
    /// </summary>
    public static class CrmWhatsAppCanal
    {
        /// <summary>
        /// Clave de configuración con el alias de la empresa que usa el canal.
        /// </summary>
        public const string ClaveAlias = "Settings:SabioIA:WhatsApp:DefaultAlias";

        /// <summary>
        /// Clave de configuración con el secreto del webhook de Zernio.
        /// </summary>
        public const string ClaveSecretoWebhook = "Settings:SabioIA:WhatsApp:Zernio:WebhookSecret";

        /// <summary>
        /// Text shown to the user when the company has no CRM channel set up.
        /// </summary>
        public const string MensajeAliasAjeno =
            "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.";

        public const string MensajeSecretoFaltante =
            "Falta el secreto del webhook de Zernio: el webhook no se acepta sin firma.";

        /// <summary>
        /// A static setter shared process-wide; while it is null, checks fall back to the single
        /// alias from configuration.
        /// </summary>
        public static ICrmCanales Canales { get; set; }

        public static bool EsAliasDelCanal(Microsoft.Extensions.Configuration.IConfiguration configuration, string alias)
        {
            if (string.IsNullOrWhiteSpace(alias)) return false;

            // When Canales is set it fully replaces the configuration check.
            if (Canales != null) return Canales.UsaCrm(alias);

            var aliasDelCanal = configuration[ClaveAlias];
            // Both sides are trimmed and compared case-insensitively, so " Acme" matches "acme".
            return !string.IsNullOrWhiteSpace(aliasDelCanal)
                && string.Equals(aliasDelCanal.Trim(), alias.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// El CRM por WhatsApp es para empresas puntuales: un usuario autenticado
        /// solo puede usarlo si su alias es el del canal.
        /// </summary>
        public static bool UsuarioDelRequestPuedeUsarCanal(Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.AspNetCore.Http.HttpContext context)
        {
            // Anonymous requests pass here; they must be checked elsewhere, for example by the
            // webhook signature.
            if (context?.User?.Identity?.IsAuthenticated != true) return true;

            return EsAliasDelCanal(configuration, context.User.GetAlias());
        }

        public static bool TieneCanalPrendido(Microsoft.Extensions.Configuration.IConfiguration configuration, string alias)
        {
            // Through Canales, the channel counts as on only when this alias has a channel entry;
            // the Enabled flag is not read.
            if (Canales != null) return Canales.Obtener(alias) != null;

            return EsAliasDelCanal(configuration, alias)
                && configuration.GetValue<bool>("Settings:SabioIA:WhatsApp:Zernio:Enabled");
        }

        public static bool TieneSecretoWebhook(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            return !string.IsNullOrWhiteSpace(configuration[ClaveSecretoWebhook]);
        }
    }
}
