/*
 * Shared helpers for the CRM agent tools: a gate that refuses to run unless the caller's alias
 * owns the WhatsApp channel, and resolvers that take a ticket or account number from the tool
 * arguments first and fall back to the screen selection string. Selection parsing works on
 * comma-separated key=value pairs. Two small predicates sort message text into audio file paths
 * versus real text, and media type names into audio or not.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.WhatsApp;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Lo compartido entre las tools CRM. (ADR-047, ADR-057)
    /// </summary>
    internal static class CrmAgentContexto
    {
        public const int MaxSeleccionChars = 200;
        public const int UltimosMensajes = 30;
        public const int TicketsFallback = 15;
        public const int MaxAudiosPorLlamada = 5;

        // Fail-closed: un aliasCrm mal puesto significa "la API no se hace cargo", nunca "contestá por error".
        public static ToolResult? RechazarSiNoEsCanal(IConfiguration configuration, AgentPrincipal principal)
        {
            // A null return means the caller may go on; any non-null result is the error the tool
            // must return as is.
            if (CrmWhatsAppCanal.EsAliasDelCanal(configuration, principal.Alias)) return null;
            return ToolResult.Error("El canal de WhatsApp de esta API está asignado a otro alias. " +
                "Las tools de CRM solo corren en el tenant dueño del canal.");
        }

        public static int? TicketDe(JsonElement arguments, AgentScreenContext? screen)
        {
            var ticket = ToolArguments.GetInt(arguments, "ticket");
            // Only a positive argument wins; 0, a negative or a missing value falls back to the
            // screen selection.
            if (ticket is > 0) return ticket;
            return LeerInt(screen?.Seleccion, "ticket");
        }

        public static int? CuentaDe(JsonElement arguments, AgentScreenContext? screen)
        {
            var cuenta = ToolArguments.GetInt(arguments, "cuenta");
            if (cuenta is > 0) return cuenta;
            return LeerInt(screen?.Seleccion, "cuenta");
        }

        public static int? LeerInt(string? seleccion, string clave)
        {
            var raw = Leer(seleccion, clave);
            // Non-numeric, zero or negative values all become null, so callers can treat null as
            // "no number".
            return int.TryParse(raw, out var n) && n > 0 ? n : null;
        }

        public static string? Leer(string? seleccion, string clave)
        {
            if (string.IsNullOrWhiteSpace(seleccion) || string.IsNullOrWhiteSpace(clave)) return null;
            // Example: selection "ticket=12, cuenta=7" with key "CUENTA" yields "7"; the first
            // matching pair wins, and pairs with no key, such as "=5", are skipped by idx > 0.
            foreach (var pair in seleccion.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var idx = pair.IndexOf('=');
                if (idx > 0 && pair[..idx].Equals(clave, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first '=' splits the pair, so the value keeps any later '='.
                    var valor = pair[(idx + 1)..].Trim();
                    return string.IsNullOrWhiteSpace(valor) ? null : valor;
                }
            }
            return null;
        }

        public static bool EsPlaceholderDeArchivo(string? texto)
        {
            // Empty or blank text counts as a file placeholder, not as message text.
            if (string.IsNullOrWhiteSpace(texto)) return true;
            var valor = texto.Trim();
            // Text of 260 characters or more is treated as real text without looking at its
            // extension.
            if (valor.Length >= 260) return false;
            // Un audio llega como la ruta del archivo (p. ej. "audios/....ogg"), no como texto.
            if (!Path.HasExtension(valor)) return false;
            var ext = Path.GetExtension(valor);
            return ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".webm", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".opus", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".aac", StringComparison.OrdinalIgnoreCase);
        }

        public static bool EsAudio(string? tipomediaNombre)
        {
            var tipo = (tipomediaNombre ?? string.Empty).Trim();
            // Any media type name containing "audio" in any casing matches; null becomes empty and
            // never matches.
            return tipo.Equals("audio", StringComparison.OrdinalIgnoreCase)
                || tipo.Contains("audio", StringComparison.OrdinalIgnoreCase);
        }
    }
}
