using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Services.WhatsApp;
using RalbeTia.Sdk.Permissions;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Avisa al usuario que Selrovik terminó cuando la aplicación está cerrada.
/// </summary>
/// <remarks>
/// La charla también queda guardada en la app, pero en el celular nadie se
/// entera solo. Este aviso empuja un mensaje a los aparatos suscriptos del
/// usuario. El cuerpo lo arma el servidor y no un modelo, así que no cuesta nada.
/// </remarks>
public static partial class SelrovikAvisoPush
{
    /// <summary>Manda el aviso al aparato del usuario. Si no tiene ninguno abierto, no hace nada.</summary>
    public static async Task AvisarAsync(
        IServiceProvider servicios,
        string alias,
        int usuario,
        string? chatId,
        string? tituloChat,
        string respuesta,
        bool fallo)
    {
        // The service is optional here; without it or without subscribed devices nothing is sent
        // and no error is raised.
        var push = servicios.GetService<ICrmWebPushService>();
        if (push is null || !push.TieneSuscripciones(alias, usuario))
        {
            return;
        }

        var titulo = fallo
            ? "Selrovik no pudo terminar"
            : string.IsNullOrWhiteSpace(tituloChat) ? "Selrovik terminó" : tituloChat!.Trim();

        // On failure the chat title is the body, since the title line already says it failed; the
        // fixed sentence covers a title with no usable line.
        var cuerpo = fallo
            ? Linea(tituloChat) ?? "Abrí el chat para ver qué pasó."
            : Linea(respuesta) ?? "Terminó de trabajar.";

        // The chat id is escaped so spaces or ampersands in it cannot break the query string.
        var ruta = string.IsNullOrWhiteSpace(chatId) ? "/sabio-ia" : "/sabio-ia?chat=" + Uri.EscapeDataString(chatId!.Trim());

        await push.NotificarUsuarioAsync(alias, usuario, titulo, cuerpo, ruta, "sabio-agente").ConfigureAwait(false);
    }

    /// <summary>La primera línea real de un texto: salta bloques de código, títulos, tablas, citas y líneas vacías.</summary>
    private static string? Linea(string? texto)
    {
        // Code blocks are cut first, including one left unclosed, so a reply that opens with code
        // still yields a prose line.
        foreach (var cruda in Bloque().Replace(texto ?? string.Empty, "\n").Split('\n'))
        {
            var l = cruda.Trim();
            if (l.Length == 0 || l.StartsWith('#') || l.StartsWith('|') || l.StartsWith('>'))
            {
                continue;
            }

            // A line made only of marks, such as "**", becomes empty and the loop moves on to the
            // next one.
            l = Marcas().Replace(l, string.Empty).Trim();
            if (l.Length > 0)
            {
                return l;
            }
        }

        return null;
    }

    [GeneratedRegex("```[\\s\\S]*?(```|$)")]
    private static partial Regex Bloque();

    /// <summary>
    /// The anchored patterns match only at the start of the trimmed line, so "1. Hecho" becomes
    /// "Hecho" while a number in mid-sentence stays.
    /// </summary>
    [GeneratedRegex(@"\*\*|__|`|^[-*•]\s+|^\d+[.)]\s+")]
    private static partial Regex Marcas();
}
