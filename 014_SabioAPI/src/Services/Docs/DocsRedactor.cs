/*
 * Rewrites a marked piece of a help entry with the auxiliary model named in RalbeTiaOptions and
 * returns only the replacement text. ReescribirAsync checks the piece and the configuration first.
 * It then builds the user message with Pedido and makes one model call, capped at 60 seconds and
 * linked to the caller's token. Limpiar strips any fences from the answer. Every failure except
 * cancellation by the caller comes back as an unsuccessful DTO with a status code: 503 when the
 * model is unavailable, 502 for an empty answer or an error, and 504 for a timeout.
 */
using Comunes;
using QuataTia.DTOs.Docs;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers;

namespace SabioAPI.Services.Docs;

/// <summary>Selrovik reescribe un pedazo marcado del cuerpo de una entrada, con el modelo auxiliar; devuelve sólo el reemplazo.</summary>
public sealed class DocsRedactor : ServiceErrorBase, IDocsRedactor
{
    /// <summary>Tiempo máximo para que el modelo reescriba.</summary>
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(60);

    /// <summary>El pedazo más largo que se manda a reescribir, y el cuerpo que va de contexto.</summary>
    private const int LargoTexto = 12_000;

    /// <summary>
    /// The body goes along only as context; Pedido cuts it to this many characters and adds "…"
    /// instead of rejecting it.
    /// </summary>
    private const int LargoContexto = 20_000;

    private readonly IModelClient _modelos;
    private readonly IAgentOptionsResolver _opciones;

    public DocsRedactor(IModelClient modelos, IAgentOptionsResolver opciones)
    {
        _modelos = modelos;
        _opciones = opciones;
    }

    /// <inheritdoc />
    public async Task<DocsReescribirRespuestaDTO> ReescribirAsync(DocsReescribirDTO pedido, CancellationToken ct = default)
    {
        // The null-conditional also covers a null pedido, so pedido is known to be non-null from
        // here on.
        if (string.IsNullOrWhiteSpace(pedido?.Texto))
            return new() { Success = false, Error = CreateParameterError("Marcá el pedazo del texto a reescribir.") };
        // Only the marked piece is limited; an oversized body is truncated later.
        if (pedido.Texto.Length > LargoTexto)
            return new() { Success = false, Error = CreateParameterError($"El pedazo marcado pasa los {LargoTexto} caracteres: marcá menos.") };

        RalbeTiaOptions config = _opciones.Current;
        string modelo = config.Modelos.Auxiliar;
        // The model name must be set, the integration must be enabled, and there must be a key for
        // that model; otherwise the call is refused with 503 before anything is sent.
        if (!config.Enabled || string.IsNullOrWhiteSpace(modelo) || !config.TieneClavePara(modelo))
            return new() { Success = false, Error = CreateGenericError("Selrovik no está disponible para reescribir.", null, 503) };

        try
        {
            using CancellationTokenSource tope = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on either the caller's token or the 60-second timer, and
            // the catch filters below use that to tell the two apart.
            tope.CancelAfter(Espera);

            ModelOneShotResult r = await ModelOneShot.CompleteAsync(_modelos, new ModelRequest
            {
                Model = modelo,
                System = Instrucciones,
                Messages = new[] { ModelMessage.UserText(Pedido(pedido)) },
                MaxOutputTokens = 8000,
                ThinkingEffort = "low"
            }, tope.Token);

            string texto = Limpiar(r.Text);
            // An answer that is empty after cleaning, such as a bare "<<< >>>", is reported as 502
            // instead of replacing the piece with nothing.
            if (texto.Length == 0)
                return new() { Success = false, Error = CreateGenericError("Selrovik no devolvió texto. Probá de nuevo.", null, 502) };
            return new() { Texto = texto };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, so the cancellation came
            // from the timer; when the caller cancels, neither filter matches and the exception
            // propagates.
            return new() { Success = false, Error = CreateGenericError("Selrovik tardó demasiado en reescribir. Probá de nuevo.", null, 504) };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other error is logged and reported as 502 with the exception attached.
            MyLogger.logger.Warning(ex, "Docs · Selrovik no pudo reescribir");
            return new() { Success = false, Error = CreateGenericError("Selrovik no pudo reescribir.", ex, 502) };
        }
    }

    /// <summary>
    /// Sent as the system prompt; its demand for only the new text is what Limpiar relies on when
    /// it strips leftover fences.
    /// </summary>
    private const string Instrucciones =
@"Sos Selrovik, el asistente del ERP MelvaZa. Reescribís un pedazo de una entrada de la ayuda, en castellano
rioplatense (de vos), claro y sin adornos.

Reglas:
- Reescribí SÓLO el pedazo marcado, según lo que se pide (más corto, en pasos, más claro...). Si no se pide nada
  en particular, mejoralo en claridad sin cambiar lo que dice.
- No inventes datos, menús, pantallas ni pasos que no estén en el pedazo o en el contexto.
- Respetá el formato (markdown, listas, citas de imágenes o archivos, links) tal como viene.
- Devolvé SÓLO el texto nuevo que reemplaza al marcado: sin comillas, sin explicaciones y sin el resto del cuerpo.";

    /// <summary>El pedido, con la entrada como contexto (recortado) y el pedazo marcado.</summary>
    private static string Pedido(DocsReescribirDTO p)
    {
        // The message lists type, title, the body wrapped in <<< >>>, the request, and finally the
        // marked piece in the same markers; the piece is not trimmed, so its edges are kept.
        var s = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(p.Tipo)) s.Append("Tipo de entrada: ").Append(p.Tipo.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(p.Titulo)) s.Append("Título: ").Append(p.Titulo.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(p.Cuerpo))
        {
            // For example, a 25,000-character body becomes its first 20,000 characters followed by
            // "…".
            string cuerpo = p.Cuerpo.Length > LargoContexto ? p.Cuerpo[..LargoContexto] + "…" : p.Cuerpo;
            s.Append("\nCuerpo completo (sólo de contexto, no lo devuelvas):\n<<<\n").Append(cuerpo).Append("\n>>>\n");
        }
        // With no instruction given, the request defaults to a plain clarity rewrite, in line with
        // the system rules.
        s.Append("\nPedido: ").Append(string.IsNullOrWhiteSpace(p.Instruccion) ? "mejoralo en claridad" : p.Instruccion.Trim()).Append('\n');
        s.Append("\nPedazo marcado a reescribir:\n<<<\n").Append(p.Texto).Append("\n>>>\n");
        return s.ToString();
    }

    /// <summary>Saca los cercos que el modelo pueda poner alrededor del reemplazo.</summary>
    private static string Limpiar(string crudo)
    {
        // A null answer becomes an empty string, which the caller then rejects as empty.
        string t = (crudo ?? string.Empty).Trim();
        // Strips the same markers Pedido used, for example "<<<\nnuevo\n>>>" becomes "nuevo".
        if (t.StartsWith("<<<") && t.EndsWith(">>>")) t = t[3..^3].Trim();
        // The length check needs at least six characters, so the opening and closing backticks
        // cannot overlap.
        if (t.StartsWith("```") && t.EndsWith("```") && t.Length >= 6)
        {
            int salto = t.IndexOf('\n');
            // If a line break follows the opening fence, that whole first line, usually a language
            // tag, is dropped: "```md\nHola\n```" gives salto 5, slice "Hola\n", result "Hola";
            // otherwise only the three backticks at each end are removed.
            t = (salto > 0 && salto < t.Length - 3 ? t[(salto + 1)..^3] : t[3..^3]).Trim();
        }
        return t;
    }
}
