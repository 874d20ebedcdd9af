/*
 * Searches the user's agenda and returns a text listing in which every match carries the number
 * that later tools use to act on it. ExecuteAsync first gives AgendaToolComun.Cortar a chance to
 * stop the call. It then loads the whole agenda once through IAgendaService and keeps the items
 * whose searchable text contains every word of the normalized search text. Next it picks items or
 * their occurrences by state and date window, sorts them by date and writes at most 40 lines. The
 * constructor builds the descriptor that tells the model when to call the tool and which arguments
 * it accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Busca en la agenda del usuario y devuelve cada cosa con su NUMERO, que es el que marca, mueve
/// o borra (agenda_marcar / agenda_mover / agenda_borrar): sin eso no hay como identificarla.
///
/// No pudo ser un nombre: "lo de Ferrucci" es "Firmar la transacción de Ferrucci"; la palabra del
/// usuario no aparece en el texto que el modelo habia guardado. Un numero si es exacto, y por eso
/// va en el resultado, pero <i>no se le muestra al usuario</i>.
/// </summary>
public sealed class AgendaBuscarTool : IAgentTool
{
    public const string ToolName = "agenda_buscar";

    private readonly IAgendaService agenda;
    private readonly AgendaSelrovikService selrovik;

    public AgendaBuscarTool(IAgendaService agenda, AgendaSelrovikService selrovik)
    {
        this.agenda = agenda;
        this.selrovik = selrovik;
        // The descriptor is built once per instance; its limits cap the result at 9,000 characters
        // and the call at 30 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "La agenda del usuario: sus eventos, los que mandó a otros y los que le mandaron (y las alertas del\r\n" +
                "CRM, si la empresa lo usa). Devuelve cada uno con su número (#), cuándo, para quién y cómo está.\r\n" +
                "\r\n" +
                "Usala para buscar algo puntual (\"lo de Ferrucci\", \"¿qué quedó vencido?\") y SIEMPRE antes de cambiar,\r\n" +
                "mover, marcar o borrar algo que el usuario nombra (\"lo de Ferrucci\", \"la reunión del jueves\"):\r\n" +
                "necesitás el número. Si nombra UNA cosa y coinciden varias, no elijas: `elegir`. Si dice \"todo\",\r\n" +
                "\"todos\", \"las dos\" (\"pasá todo lo del jueves al viernes\"), es todo lo que coincide: hacelo con cada\r\n" +
                "uno SIN preguntar (sólo borrar muchos pide confirmación, y lo dice agenda_borrar). No la uses para\r\n" +
                "averiguar si una persona existe antes de crear: agenda_crear encuentra los nombres solo. Para\r\n" +
                "\"¿qué tengo hoy / esta semana?\" es agenda_resumen.\r\n" +
                "\r\n" +
                "Es SÓLO la agenda de este usuario. \"¿Qué tiene Pedro?\" / \"¿está libre Pedro?\" no se contesta con\r\n" +
                "esto (serían sólo los eventos del usuario que nombran a Pedro): es agenda_disponibilidad, que dice\r\n" +
                "cuándo está ocupado sin mostrar qué tiene. Nunca presentes lo del usuario como la agenda de otro.\r\n" +
                "\r\n" +
                "Sin fechas: de hoy a 7 días (con `texto`, de 60 días atrás a un año adelante). `estado`:\r\n" +
                "pendientes (default) | vencidos | hechos | todos.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["desde"] = AgendaToolComun.Campo("string", "Desde, yyyy-MM-dd."),
                    ["hasta"] = AgendaToolComun.Campo("string", "Hasta, yyyy-MM-dd."),
                    ["texto"] = AgendaToolComun.Campo("string", "Palabras del título, las notas o el nombre de la persona."),
                    ["estado"] = AgendaToolComun.Campo("string", "pendientes | vencidos | hechos | todos."),
                },
            },
            Category = ToolCategory.Safe,
            RequiredCapability = "agent.agenda",
            Grupo = GruposDeTools.Agenda,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 9_000, TimeoutSeconds: 30),
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Gives the short progress label: with a search text it quotes the trimmed text, otherwise it
    /// uses the general label.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var texto = ToolArguments.GetString(arguments, "texto");
        return string.IsNullOrEmpty(texto)
            ? "Mirando tu agenda"
            : $"Buscando «{texto.Trim()}» en tu agenda";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When Cortar returns a result, that result is returned unchanged and the agenda is never
        // loaded.
        var corte = AgendaToolComun.Cortar(selrovik, context, false);
        if (corte is not null) return corte;

        // All items come back in one response and are filtered in memory below; on failure the
        // service's error detail is used, or a fixed message when there is none.
        var resp = await agenda.ObtenerAsync();
        if (!resp.Success)
            return ToolResult.Error(resp.Error?.Detail ?? "No se pudo abrir la agenda.");

        var ahora = AgendaToolComun.Ahora();
        var texto = AgendaToolComun.Normal(ToolArguments.GetString(arguments, "texto"));
        var estado = AgendaToolComun.Normal(ToolArguments.GetString(arguments, "estado")) ?? "pendientes";
        // Default windows: without text, today through today+7; with text, today−60 through
        // today+365. An explicit date replaces only its own end.
        var desde = AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "desde"), ahora)
            ?? (string.IsNullOrEmpty(texto) ? ahora.Date : ahora.Date.AddDays(-60));
        var hasta = AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "hasta"), ahora)
            ?? (string.IsNullOrEmpty(texto) ? ahora.Date.AddDays(7) : ahora.Date.AddDays(365));
        // A reversed range is swapped instead of rejected, so desde=10th and hasta=3rd searches
        // the 3rd through the 10th.
        if (hasta < desde) (desde, hasta) = (hasta, desde);

        var encontrados = new List<(AgendaItemDTO Item, DateTime Fecha)>();
        // Each space-separated word must appear (ordinal comparison, after the same normalization)
        // somewhere in the title, notes, recipient, creator, team names or link text. With
        // "reunion jueves", for example, both words must match.
        foreach (var i in resp.Items.Where(i =>
                     string.IsNullOrEmpty(texto) || texto.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w =>
                         (AgendaToolComun.Normal(
                              $"{i.Titulo} {i.Notas} {i.ParaNombre} {i.CreadoPorNombre} {string.Join(' ', i.Equipo.Select(d => d.Nombre))} {AgendaReglas.TextoVinculos(i.Vinculos)}")
                          ?? string.Empty).Contains(w, StringComparison.Ordinal))))
        {
            var vencido = AgendaReglas.Vencido(i, ahora);
            switch (estado)
            {
                // Overdue items are listed at their own FechaHora, ignoring the date window.
                case "vencidos":
                    if (vencido) encontrados.Add((i, i.FechaHora));
                    break;
                case "hechos":
                    // Done items count only when their date falls inside the window, and each one
                    // gives a single row.
                    if (i.Hecho && i.FechaHora.Date >= desde && i.FechaHora.Date <= hasta) encontrados.Add((i, i.FechaHora));
                    break;
                case "pendientes":
                    // Done items are dropped, overdue ones are added once whatever the window, and
                    // the rest fall through to list their occurrences.
                    if (i.Hecho) break;
                    if (vencido) { encontrados.Add((i, i.FechaHora)); break; }
                    goto default;
                default:
                    // Takes at most 10 occurrences per item inside the window, so a repeating item
                    // can give several rows that share one number.
                    foreach (var f in AgendaReglas.Ocurrencias(i, desde, hasta).Take(10))
                        encontrados.Add((i, f));
                    break;
            }
        }

        var sb = new StringBuilder();
        // The header restates the time, state, window and text actually used, so the model can see
        // how its arguments were read.
        sb.Append("Ahora: ").Append(AgendaToolComun.AhoraTexto()).Append(" (Argentina). ");
        sb.Append($"Buscado: {estado}, del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}")
          .Append(string.IsNullOrEmpty(texto) ? "." : $", con «{texto}».").Append('\n');
        if (!resp.PuedeDelegar)
            sb.Append("Este usuario no tiene permiso para agendarle a otros (sólo a sí mismo).\n");

        if (encontrados.Count == 0)
        {
            sb.Append("No hay nada.");
            // An empty search is still a success, with an event count of 0.
            return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["eventos"] = 0 });
        }

        // Rows are sorted by occurrence date before the 40-row cap. Linea receives true only when
        // there are five rows or fewer in total.
        var ordenados = encontrados.OrderBy(f => f.Fecha).ToList();
        foreach (var (i, fecha) in ordenados.Take(40))
            sb.Append("- ").Append(AgendaToolComun.Linea(i, resp.Usuario, fecha, ordenados.Count <= 5)).Append('\n');
        // With 47 rows, for example, 40 are written and the note reports 7 more.
        if (ordenados.Count > 40)
            sb.Append($"(y {ordenados.Count - 40} más: acotá las fechas o el texto)\n");

        sb.Append("\nPara cambiar, mover, marcar o borrar, usá el número #. Lo que dice \"para Vos, José…\" lo mandaste a varios: cambiarlo cambia para todos. " +
                  "Si mostrás la lista, que sea corta (un bloque `list`), sin los números.");
        // The event count covers every matched row, including those cut by the 40-row cap.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["eventos"] = ordenados.Count });
    }
}
