using System;

namespace SabioAPI.Services.Mail
{
    /// <summary>
    /// Desvía a una casilla de pruebas los comprobantes durante la etapa de
    /// puesta a punto.
    /// </summary>
    public static class FenriTecPruebasHelper
    {
        public const string CasillaRespaldo = "pruebas@correo.example";

        public static string CasillaPruebas { get; private set; } = CasillaRespaldo;

        /// <summary>
        /// Fija la casilla de pruebas; si no es una dirección válida, queda la
        /// casilla de respaldo.
        /// </summary>
        public static void Configurar(string? casilla)
        {
            string limpia = (casilla ?? "").Trim();

            // An address is accepted when it contains '@' and has no spaces. Anything else,
            // including null, falls back to CasillaRespaldo. This is static state shared by every
            // caller.
            CasillaPruebas = limpia.Contains('@') && !limpia.Contains(' ') ? limpia : CasillaRespaldo;
        }

        /// <summary>
        /// Devuelve a donde se manda, con qué asunto y qué cuerpo. Cuando el desvío
        /// está activo el asunto y el cuerpo avisan a quién correspondía el comprobante,
        /// porque mandar todos a la misma casilla sin eso sería indistinguible.
        /// </summary>
        public static (string Destino, string Asunto, string Cuerpo) Resolver(bool esPruebas, string? destinoReal, string asunto, string cuerpo, string? casillaPruebas = null, bool esHtml = false)
        {
            if (!esPruebas)
            {
                // When the redirect is off, the destination passes through unchanged and may be
                // null.
                return (destinoReal!, asunto, cuerpo);
            }

            string real = string.IsNullOrWhiteSpace(destinoReal) ? "(la cuenta no tiene correo)" : destinoReal.Trim();
            // A casilla passed by the caller takes precedence over the configured one for this
            // call only.
            string casilla = string.IsNullOrWhiteSpace(casillaPruebas) ? CasillaPruebas : casillaPruebas.Trim();

            string asuntoNuevo = "[PRUEBA → " + real + "] " + asunto;

            // In HTML the real address is encoded so that it cannot inject markup. In plain text
            // it is appended as is.
            string cuerpoNuevo = esHtml
                ? cuerpo + "<hr style='border:none;border-top:1px solid #e5e5e5;margin:24px 0;' /><p style='color:#888;font-size:12px;'>Ambiente de pruebas de MelvaZa. En producción este aviso se habría enviado a: <strong>" + System.Net.WebUtility.HtmlEncode(real) + "</strong>.</p>"
                : cuerpo + Environment.NewLine + Environment.NewLine + "----- Ambiente de pruebas de MelvaZa -----" + Environment.NewLine + "En producción este comprobante se habría enviado a: " + real;

            return (casilla, asuntoNuevo, cuerpoNuevo);
        }
    }
}
