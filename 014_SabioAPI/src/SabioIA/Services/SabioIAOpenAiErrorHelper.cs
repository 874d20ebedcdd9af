using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace SabioAPI.SabioIA.Services
{
    /// <summary>
    /// Interpreta errores de OpenAI (429 TPM, cadena InnerException de SK) para mensajes claros al usuario.
    /// </summary>
    public static class SabioIAOpenAiErrorHelper
    {
        /// <summary>
        /// Captures the seconds figure in messages like "try again in 12.5s"; the group also
        /// accepts stray dots, which TryParse then rejects.
        /// </summary>
        private static readonly Regex TryAgainSecondsRegex = new(
            @"try\s+again\s+in\s+([\d.]+)\s*s",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Concatena mensajes del árbol de excepciones (SK suele envolver la causa real).</summary>
        public static string FlattenMessages(Exception ex)
        {
            var parts = new List<string>();
            // Walks the whole InnerException chain so the provider's message is found even when
            // wrapped several levels deep.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(e.Message))
                    parts.Add(e.Message);
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// HTTP 429 con señal de cuota por minuto (tokens / RPM).
        /// Si el mensaje trae un 429 pero no es por demasiados tokens ni rate limit, devuelve false
        /// para que el usuario vea el error real (p.ej. cuota de cuenta o modelo).
        /// </summary>
        public static bool IsRateLimit(Exception ex)
        {
            var text = FlattenMessages(ex);
            // A 429 alone is not enough: without a per-minute signal the caller falls through to
            // the generic message instead of the wait hint.
            if (!text.Contains("429", StringComparison.Ordinal))
                return false;

            return text.Contains("rate_limit", StringComparison.OrdinalIgnoreCase)
                || text.Contains("TPM", StringComparison.Ordinal)
                || text.Contains("tokens per min", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Rate limit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>OpenAI rechazó la request porque superó el máximo de items en <c>tools</c>.</summary>
        public static bool IsOpenAiToolsArrayLimitExceeded(Exception ex)
        {
            var text = FlattenMessages(ex);
            // All three markers must appear, so another 400 error mentioning tools does not match.
            return text.Contains("400", StringComparison.Ordinal)
                   && text.Contains("array_above_max_length", StringComparison.OrdinalIgnoreCase)
                   && text.Contains("tools", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Texto amigable según el tipo de fallo.</summary>
        public static string BuildUserFacingMessage(Exception ex)
        {
            if (IsRateLimit(ex))
            {
                var text = FlattenMessages(ex);
                var m = TryAgainSecondsRegex.Match(text);
                if (m.Success
                    && double.TryParse(
                        m.Groups[1].Value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var sec)
                    && sec > 0)
                {
                    // Rounds up and never below one second, e.g. 0.2 gives 1 and 12.5 gives 13.
                    var wait = Math.Max(1, (int)Math.Ceiling(sec));
                    return "Llegamos al límite de uso del proveedor de IA (demasiados tokens por minuto). "
                           + $"Esperá unos {wait} segundos y volvé a intentar. "
                           + "Si el chat es muy largo, probá abrir un chat nuevo o pedir menos cosas en un solo mensaje.";
                }

                return "Llegamos al límite de uso del proveedor de IA (demasiados tokens por minuto). "
                       + "Esperá unos segundos y volvé a intentar. "
                       + "Si el chat es muy largo, probá un chat nuevo o acortá el pedido.";
            }

            if (IsOpenAiToolsArrayLimitExceeded(ex))
            {
                return "El proveedor de IA rechazó el pedido: se superó el límite de herramientas (tools) por request. "
                       + "Si acabás de actualizar el ERP y sigue pasando, avisá al administrador para que revisen la configuración del asistente.";
            }

            return "Hubo un error temporal con el proveedor de IA. Intentá de nuevo en unos segundos.";
        }

        /// <summary>Evento SSE con el mismo shape que el stream normal: <c>{ "content": "..." }</c>.</summary>
        public static string SerializeSseContentPayload(string text)
        {
            // Serializing through JsonSerializer escapes quotes and newlines in the message so the
            // SSE payload stays valid JSON.
            return JsonSerializer.Serialize(new { content = text });
        }
    }
}
