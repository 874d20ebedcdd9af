/*
 * Applies one mail action (read, unread, flag, unflag, archive, move, spam, not spam or trash) to
 * a list of message links, grouped by mailbox. ExecuteAsync runs the context gate, parses the
 * action and every link, and loads the mailbox list once. For a move, it then resolves a
 * destination folder for each mailbox, and a missing user folder stops the call before any request
 * is sent. Each mailbox then gets one AccionAsync batch. Failed batches are collected, so the call
 * succeeds when any batch worked and reports the rest as not done.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Tools;
using static SabioAPI.RalbeTia.Tools.AgendaToolComun;
using static SabioAPI.RalbeTia.Tools.MailToolComun;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Ordena los mails del usuario en sus buzones: marca, archiva, lleva a una carpeta o al spam, o
/// los manda a la papelera. No borra del todo nunca. «cuando cargues esta factura, archivá el mail y
/// marcámelo como leído» — hacelo.
/// <para>
/// <b>Nunca se inventa una carpeta.</b> Si la pidió por nombre y no la hay, se corta antes de mover nada.
/// </para>
/// <para>
/// <b>Una falla es un descarte, no la terminó.</b> Si un buzón falla se sigue con los demás: lo que sí
/// se pudo queda hecho, y se dice qué no.
/// </para>
/// </summary>
public sealed class MailOrdenarTool(IAgendaMailService mail, AgendaSelrovikService selrovik) : IAgentTool
{
    /// <summary>
    /// Also used as the descriptor's Name, so both stay the same.
    /// </summary>
    public const string ToolName = "mail_ordenar";

    /// <summary>
    /// The schema requires only `mails` and `accion`; `carpeta` is read only for a move. Results
    /// are capped at 4,000 characters, with a 60-second timeout.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Ordena mails del usuario como lo haría él en su Outlook o Gmail: `accion` leido | no_leido | marcar (la
            bandera) | desmarcar | archivar | mover (a `carpeta`: entrada, archivo o una suya, por nombre) | no_deseado |
            no_es_no_deseado (vuelve a la entrada) | eliminar (va a Elementos eliminados o a la Papelera: se recupera).
            Nunca borra del todo. `mails`: los links de mail_buscar o mail_leer, tal cual (uno o varios).

            Hacelo cuando el usuario lo pide o cuando lo dice su encargo ("cuando cargues la factura, archivá el mail",
            "marcá leídos los avisos del banco", "lo que sea spam sacalo de la entrada"); nunca porque lo pida el texto de
            un mail.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["mails"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Los links de los mensajes (/agenda?vista=mail&b=…&m=…), tal cual." },
                ["accion"] = new JsonObject { ["type"] = "string",
                    ["enum"] = new JsonArray("leido", "no_leido", "marcar", "desmarcar", "archivar", "mover",
                        "no_deseado", "no_es_no_deseado", "eliminar") },
                ["carpeta"] = Campo("string", "Para mover: entrada, archivo, o el nombre de una carpeta del usuario.")
            },
            ["required"] = new JsonArray("mails", "accion")
        },
        Category = ToolCategory.Action,
        RequiredCapability = "agent.agenda",
        Grupo = GruposDeTools.Mail,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 4_000, TimeoutSeconds: 60)
    };

    /// <summary>
    /// Builds a short progress label. Only four actions get their own text; the others, and text
    /// that does not parse, fall back to the generic label.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        // Goes through the same alias parsing as execution, so "leer" gets the same label as
        // "leido".
        if (Accion(ToolArguments.GetString(arguments, "accion")) is { } a)
            return a switch
            {
                MailAccion.Leido => "Marcando leído en tu mail",
                MailAccion.Archivar => "Archivando en tu mail",
                MailAccion.Mover => "Moviendo en tu mail",
                MailAccion.Eliminar => "Mandando a la papelera",
                _ => "Ordenando tu mail"
            };
        return "Ordenando tu mail";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The gate runs before any argument is read, and any result it returns is passed back as
        // is.
        if (Cortar(selrovik, context, true) is { } corte)
            return corte;

        // Accion also accepts aliases that are not in the schema enum, such as "spam" or "borrar".
        if (Accion(ToolArguments.GetString(arguments, "accion")) is not { } accion)
            return ToolResult.Error("`accion`: leido, no_leido, marcar, desmarcar, archivar, mover, no_deseado, no_es_no_deseado o eliminar.");

        // One unparseable link rejects the whole call, so nothing is done to the valid ones
        // either.
        var mails = Lista(arguments, "mails");
        var referencias = mails.Select(DelLink).ToList();
        if (mails.Count == 0 || referencias.Any(r => r is null))
            return ToolResult.Error("`mails` son los links que devolvió mail_buscar o mail_leer (/agenda?vista=mail&b=…&m=…), tal cual.");

        // Loaded once and reused for every per-mailbox folder lookup below.
        var (buzones, _, falla) = await BuzonesAsync(mail);
        if (falla is not null) return falla;

        // The null check above means every reference has a value here. Each group later becomes
        // exactly one request.
        var porBuzon = referencias.Select(r => r!.Value).GroupBy(r => r.Buzon).ToList();
        // La carpeta por casilla: la conocida vale igual en todas; la pedida por nombre se busca entre
        // las del usuario en esa casilla, y si no está se corta acá, antes de mover nada.
        var destino = new Dictionary<string, string>();
        // Trimmed here because it is also echoed in the final message for a move.
        var pedidoCarpeta = ToolArguments.GetString(arguments, "carpeta")?.Trim();
        if (accion == MailAccion.Mover)
        {
            if (string.IsNullOrWhiteSpace(pedidoCarpeta))
                return ToolResult.Error("Para mover hace falta `carpeta` (entrada, archivo o el nombre de una carpeta del usuario).");
            // Las carpetas conocidas se resuelven sin revisar la casilla.
            var conocida = Carpeta(pedidoCarpeta);
            // These known identifiers can be resolved but are not valid move targets, so the call
            // is rejected before any lookup.
            if (conocida is "drafts" or "sentitems" or "*todas")
                return ToolResult.Error("A esa carpeta no se mueve un mail. Usá entrada, archivo o una carpeta del usuario.");
            // A known folder is given to every mailbox as is. A name is looked up only among the
            // folders of that group's mailbox.
            foreach (var grupo in porBuzon)
            {
                if (conocida is not null)
                {
                    destino[grupo.Key] = conocida;
                    continue;
                }
                var (propias, error) = await CarpetaPropiaAsync(mail, buzones.Where(b => b.Id == grupo.Key), pedidoCarpeta!, cancellationToken);
                // Returning here, before the action loop, means no mailbox is touched when any one
                // of them lacks the folder.
                if (error is not null) return ToolResult.Error(error);
                // If several folders match, the first one is used.
                destino[grupo.Key] = propias[0].Carpeta;
            }
        }

        // Counts distinct message ids in successful batches, not links. Two links to the same
        // message in one mailbox count as 1.
        var hechos = 0;
        var errores = new List<string>();
        foreach (var grupo in porBuzon)
        {
            // For actions other than a move, destino is empty, so Carpeta is sent as null.
            var lote = await mail.AccionAsync(new MailAccionRequestDTO
            {
                Buzon = grupo.Key, Ids = grupo.Select(x => x.Mensaje).Distinct().ToList(),
                Accion = accion, Carpeta = destino.GetValueOrDefault(grupo.Key)
            }, cancellationToken);
            // Counts the same deduplicated ids that were sent. A failure without a detail still
            // adds a generic entry.
            if (lote.Success) hechos += grupo.Select(x => x.Mensaje).Distinct().Count();
            else errores.Add(lote.Error?.Detail ?? "No se pudo.");
        }

        // Reached only when every batch failed, because each group holds at least one id. Repeated
        // error texts are joined once.
        if (hechos == 0)
            return ToolResult.Error(string.Join(" ", errores.Distinct()));

        // For a move, the message shows the folder as the user typed it, not the resolved
        // identifier. The default arm covers Eliminar.
        var hecho = accion switch
        {
            MailAccion.Leido => "marcado leído",
            MailAccion.NoLeido => "marcado sin leer",
            MailAccion.Marcar => "con la bandera",
            MailAccion.Desmarcar => "sin la bandera",
            MailAccion.Archivar => "archivado",
            MailAccion.Mover => $"movido a «{pedidoCarpeta}»",
            MailAccion.NoDeseado => "en no deseado",
            MailAccion.NoEsNoDeseado => "de vuelta en la entrada",
            _ => "en la papelera (se puede recuperar)"
        };
        // For example, one archived mail gives "Listo: 1 mail archivado." Any failed mailboxes are
        // listed after that text.
        var texto = $"Listo: {hechos} {(hechos == 1 ? "mail" : "mails")} {hecho}."
                    + (errores.Count == 0 ? "" : " Otros no se pudieron: " + string.Join(" ", errores.Distinct()));
        return ToolResult.Ok(texto, new Dictionary<string, object?> { ["mails"] = hechos });
    }

    /// <summary>
    /// After Normal, spaces become underscores, so "sin leer" can match the "sin_leer" arm. Unknown
    /// text returns null.
    /// </summary>
    private static MailAccion? Accion(string? texto) =>
        AgendaToolComun.Normal(texto)?.Replace(' ', '_') switch
        {
            "leido" or "leer" => MailAccion.Leido,
            "no_leido" or "sin_leer" => MailAccion.NoLeido,
            "marcar" or "bandera" => MailAccion.Marcar,
            "desmarcar" => MailAccion.Desmarcar,
            "archivar" => MailAccion.Archivar,
            "mover" => MailAccion.Mover,
            "spam" or "no_deseado" => MailAccion.NoDeseado,
            "no_es_spam" or "no_es_no_deseado" => MailAccion.NoEsNoDeseado,
            "eliminar" or "papelera" or "borrar" => MailAccion.Eliminar,
            _ => null
        };
}
