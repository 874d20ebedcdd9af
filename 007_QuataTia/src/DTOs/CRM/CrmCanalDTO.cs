using System;
using QuataTia.DTOs.WhatsApp;

namespace QuataTia.DTOs.CRM
{
    /// <summary>Las claves de canal que usa el CRM.</summary>
    public static class CrmCanalClave
    {
        /// <summary>
        /// Keys are lower case so that Desde can compare them after lowering its input.
        /// </summary>
        public const string WhatsApp = "whatsapp";
        public const string Instagram = "instagram";
        public const string Facebook = "facebook";
        public const string Telegram = "telegram";
        public const string TikTok = "tiktok";
        public const string Threads = "threads";
        public const string Mail = "mail";
        public const string Web = "web";
        public const string Selrovik = "selrovik";
        public const string IbisGo = "ibisgo";
        public const string Manual = "manual";

        /// <summary>
        /// La clave de canal de un nombre de plataforma o de canal. null si no es uno conocido.
        /// </summary>
        public static string? Desde(string? plataformaONombre)
        {
            // Null and blank input turn into "" after Trim, so both give null. Matching ignores
            // case and surrounding spaces, so " Messenger " gives "facebook" and "EMAIL" gives
            // "mail". Aliases must be written in lower case or they will never match.
            return (plataformaONombre ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "" => null,
                WhatsApp => WhatsApp,
                Instagram => Instagram,
                Facebook or "messenger" => Facebook,
                Telegram => Telegram,
                TikTok => TikTok,
                Threads => Threads,
                Mail or "correo" or "email" => Mail,
                Web => Web,
                Selrovik => Selrovik,
                IbisGo or "ibis" => IbisGo,
                Manual or "a mano" => Manual,
                _ => null
            };
        }

        /// <summary>
        /// Any key not listed falls to "A mano", including "manual", null and unknown text. That
        /// makes this method total, while Desde returns null for unknown input.
        /// </summary>
        public static string Nombre(string? clave) => clave switch
        {
            WhatsApp => "WhatsApp",
            Instagram => "Instagram",
            Facebook => "Facebook",
            Telegram => "Telegram",
            TikTok => "TikTok",
            Threads => "Threads",
            Mail => "Mail",
            Web => "Web",
            Selrovik => "Selrovik",
            IbisGo => "IbisGo",
            _ => "A mano"
        };

        /// <summary>Los nombres que no se ponen en negrita (Instagram, TikTok).</summary>
        public static bool SinNegrita(string? clave) => clave is Instagram or TikTok;

        /// <summary>
        /// La clave del canal de un ticket: el guardado, o el que indica con qué empieza
        /// el título si no tiene ninguno. "manual" si no se reconoce.
        /// </summary>
        public static string DeTicket(string? canal, string? titulo)
        {
            // A stored channel that is recognized always wins over the title.
            var clave = Desde(canal);
            if (clave is not null) return clave;

            var inicio = (titulo ?? string.Empty).TrimStart();
            // Prefix test, ignoring case, in this order. "Messenger" gives "facebook" through
            // Desde. A title starting with "Mailbox" would also count as mail.
            foreach (var canalConocido in new[] { "WhatsApp", "Instagram", "Messenger", "Facebook", "Telegram", "TikTok", "Mail" })
            {
                if (inicio.StartsWith(canalConocido, StringComparison.OrdinalIgnoreCase))
                    return Desde(canalConocido)!;
            }
            // Unknown channel with no matching title still yields a key, so callers never get
            // null.
            return Manual;
        }
    }

    /// <summary>
    /// Configuración de un canal del CRM. La clave de la cuenta es secreta y no se
    /// devuelve: sólo <see cref="TieneApiKey"/> dice si hay una cargada.
    /// </summary>
    public class CrmCanalDTO
    {
        public bool Habilitado { get; set; }
        public bool TieneApiKey { get; set; }
        public string? CuentaWhatsApp { get; set; }
        public bool UsarSandbox { get; set; }
        public string? WebhookUrl { get; set; }
        public bool WebhookUrlPropia { get; set; }
        public string? PlantillaInicial { get; set; }
        public string? PlantillaIdioma { get; set; }
        /// <summary>
        /// "ninguno" until the server sets the real source of the settings.
        /// </summary>
        public string Origen { get; set; } = "ninguno";
        public bool PuedeEditar { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> CuentasRedes { get; set; } = new();
        /// <summary>
        /// WhatsApp: con qué trabaja el módulo y el código que identifica
        /// a la cuenta de WhatsApp Business.
        /// </summary>
        public ConexionWhatsAppDTO? Conexion { get; set; }
    }

    /// <summary>
    /// Text placed before and after something in a reopening template. LlevaElMensaje says whether
    /// the message goes in.
    /// </summary>
    public class CrmPlantillaReaperturaDTO
    {
        public string Antes { get; set; } = string.Empty;
        public string Despues { get; set; } = string.Empty;
        public bool LlevaElMensaje { get; set; }
    }

    /// <summary>
    /// Alta o actualización de la configuración. En una actualización, una clave vacía
    /// significa "no la cambies".
    /// </summary>
    public class CrmCanalGuardarDTO
    {
        public bool Habilitado { get; set; }
        /// <summary>
        /// On an update, an empty key keeps the stored one, so a client never has to send the
        /// secret back just to change other settings.
        /// </summary>
        public string? ApiKey { get; set; }
        public string? CuentaWhatsApp { get; set; }
        public bool UsarSandbox { get; set; }
        public string? WebhookUrl { get; set; }
        public string? PlantillaInicial { get; set; }
        public string? PlantillaIdioma { get; set; }

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> CuentasRedes { get; set; } = new();
    }
}
