/*
 * Builds a day-by-day agenda summary for the agent as Spanish text. ExecuteAsync first lets
 * AgendaToolComun.Cortar end the call early, then loads the agenda. It turns a named period or
 * explicit dates into an inclusive day range and passes the items, user and range to
 * AgendaResumen.Calcular. It then writes the next event, the event list, clashes, overdue items
 * and items waiting on others, each list capped. The descriptor built in the constructor tells the
 * model which parameters exist and how to phrase its answer.
 */
using System.Linq;
using System.Text;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Agenda;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// "¿Qué tengo hoy?" / "¿cómo viene la semana?" / "¿qué tengo mañana?". Cifras calculadas,
    /// no estimadas: el próximo evento, lo que se pisa, lo vencido y lo que mando a otros y todavía
    /// no hicieron.
    /// </summary>
    public sealed class AgendaResumenTool : IAgentTool
    {
        /// <summary>
        /// Used both as the descriptor name and as the public identifier other code can refer to.
        /// </summary>
        public const string ToolName = "agenda_resumen";

        private readonly IAgendaService _agenda;
        private readonly AgendaSelrovikService _selrovik;

        public AgendaResumenTool(IAgendaService agenda, AgendaSelrovikService selrovik)
        {
            this._agenda = agenda;
            this._selrovik = selrovik;
            // The description and schema are the model-facing contract; `periodo` values listed
            // here must stay in sync with the switch in ExecuteAsync.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "El resumen de la agenda del usuario: lo que tiene, lo que se pisa, lo vencido y lo que mandó a otros\r\ny todavía no hicieron. Calculado, no estimado. Para \"¿qué tengo hoy?\", \"¿cómo viene la semana?\",\r\n\"¿qué tengo mañana?\", \"¿algo se me pisa?\".\r\n\r\n`periodo`: hoy (default) | manana | semana (de hoy al domingo) | proxima_semana; o `desde`/`hasta`.\r\nContestá corto: primero lo que importa (lo próximo, lo que se pisa, lo vencido); la lista, si hace\r\nfalta, en un bloque `list`.",
                ParametersSchema = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["periodo"] = AgendaToolComun.Campo("string", "hoy | manana | semana | proxima_semana.", null),
                        ["desde"] = AgendaToolComun.Campo("string", "Desde qué día, como lo dijo o yyyy-MM-dd (en vez de periodo).", null),
                        ["hasta"] = AgendaToolComun.Campo("string", "Hasta qué día.", null),
                    },
                },
                Category = ToolCategory.Data,
                RequiredCapability = "agent.agenda",
                Grupo = GruposDeTools.Agenda,
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(9000, 30),
            };
        }

        public ToolDescriptor Descriptor { get; }

        public string DescribeCall(System.Text.Json.JsonElement arguments)
        {
            return "Mirando tu agenda";
        }

        public async System.Threading.Tasks.Task<ToolResult> ExecuteAsync(System.Text.Json.JsonElement arguments, ToolExecutionContext context, System.Threading.CancellationToken cancellationToken)
        {
            // A non-null result from Cortar is returned as-is, before any agenda access.
            var corte = AgendaToolComun.Cortar(_selrovik, context, false);
            if (corte is not null)
            {
                return corte;
            }
            var r = await _agenda.ObtenerAsync();
            if (!r.Success)
            {
                // Falls back to a generic message when the failed result carries no error detail.
                return ToolResult.Error(r.Error?.Detail ?? "No se pudo abrir la agenda.");
            }

            var ahora = AgendaToolComun.Ahora();
            var hoy = ahora.Date;
            // DayOfWeek numbers Sunday as 0, so this counts days forward to the coming Sunday. On
            // a Wednesday (3), (0-3+7)%7 = 4 gives Sunday; on a Sunday it gives 0, so "semana" is
            // just today.
            var domingo = hoy.AddDays((0 - (int)hoy.DayOfWeek + 7) % 7);
            // Any unmatched or missing period falls to today. For "proxima_semana", Monday after
            // `domingo` through the Sunday seven days later.
            var (desde, hasta, etiqueta) = AgendaToolComun.Normal(ToolArguments.GetString(arguments, "periodo")) switch
            {
                "manana" => (hoy.AddDays(1), hoy.AddDays(1), "mañana"),
                "semana" or "esta semana" => (hoy, domingo, "la semana"),
                "proxima_semana" or "proxima semana" or "semana que viene" => (domingo.AddDays(1), domingo.AddDays(7), "la semana que viene"),
                _ => (hoy, hoy, "hoy"),
            };
            // An explicit start date overrides the period entirely; `hasta` is only read when
            // `desde` parsed. If `hasta` is missing or unreadable, the range becomes that single
            // day.
            var desdeDicho = AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "desde"), ahora);
            if (desdeDicho.HasValue)
            {
                desde = desdeDicho.Value;
                hasta = AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "hasta"), ahora) ?? desde;
                etiqueta = "el rango pedido";
            }
            // Reversed dates are swapped rather than rejected, so Calcular always gets desde <=
            // hasta.
            if (hasta < desde)
            {
                (desde, hasta) = (hasta, desde);
            }

            var resumen = AgendaResumen.Calcular(r.Items, r.Usuario, desde, hasta, ahora);
            var me = r.Usuario;
            var txt = new StringBuilder();
            // A single-day range prints one date; the " al dd/MM" part appears only when the range
            // spans more days.
            txt.Append($"Resumen de {etiqueta} ({desde:dd/MM}{(hasta > desde ? $" al {hasta:dd/MM}" : string.Empty)}). Ahora: {AgendaToolComun.AhoraTexto()}.\n");
            var pr = resumen.Proximo;
            if (pr is not null)
            {
                var falta = pr.Desde - ahora;
                // Under an hour prints minutes, clamped to at least 1, so 20 seconds away reads
                // "en 1 min". Under a day prints whole hours, so 90 minutes reads "en 1 h".
                // Anything further prints the weekday and date in the Ar culture.
                var cuando = falta.TotalMinutes < 60 ? $"en {System.Math.Max(1, (int)falta.TotalMinutes)} min"
                    : falta.TotalHours < 24 ? $"en {(int)falta.TotalHours} h"
                    : "el " + pr.Desde.ToString("dddd d/M", AgendaToolComun.Ar);
                txt.Append($"Lo próximo: «{pr.Item.Titulo}» a las {pr.Desde:HH:mm} ({cuando}).\n");
            }
            // The header shows the full count even though only the first 40 events are listed
            // below.
            txt.Append($"\nEventos ({resumen.Eventos.Count}):\n");
            foreach (var e in resumen.Eventos.Take(40))
            {
                txt.Append("- ").Append(AgendaToolComun.Linea(e.Item, me, e.Desde)).Append('\n');
            }
            // An empty range still gets an explicit "Nada" line, so the section is never blank.
            if (resumen.Eventos.Count == 0)
            {
                txt.Append("- Nada.\n");
            }
            if (resumen.Choques.Count > 0)
            {
                txt.Append($"\nSe pisan ({resumen.Choques.Count}):\n");
                // Clashes, overdue and waiting sections are omitted when empty and list at most 10
                // entries each, with the full count in the header.
                foreach (var c in resumen.Choques.Take(10))
                {
                    txt.Append($"- «{c.A.Item.Titulo}» {c.A.Desde:ddd dd/MM HH:mm}–{c.A.Hasta:HH:mm} con «{c.B.Item.Titulo}» {c.B.Desde:HH:mm}–{c.B.Hasta:HH:mm}\n");
                }
            }
            if (resumen.Vencidos.Count > 0)
            {
                txt.Append($"\nVencidos sin hacer ({resumen.Vencidos.Count}):\n");
                foreach (var v in resumen.Vencidos.Take(10))
                {
                    txt.Append("- ").Append(AgendaToolComun.Linea(v, me)).Append('\n');
                }
            }
            if (resumen.Esperando.Count > 0)
            {
                txt.Append($"\nLo que mandaste y todavía no hicieron ({resumen.Esperando.Count}):\n");
                foreach (var w in resumen.Esperando.Take(10))
                {
                    txt.Append($"- «{w.Item.Titulo}» ({w.Item.FechaHora.ToString("ddd dd/MM", AgendaToolComun.Ar)}): falta {AgendaSelrovikService.Unir(System.Linq.Enumerable.ToList(w.Faltan))}\n");
                }
            }
            // Closing instruction aimed at the model, repeating the answer order from the
            // descriptor.
            txt.Append("\nContestá corto: lo próximo, lo que se pisa y lo vencido primero. Para mover o marcar algo, usá el número #.");
            // The metadata carries the uncapped event and clash counts alongside the text.
            return ToolResult.Ok(txt.ToString(), new System.Collections.Generic.Dictionary<string, object>
            {
                ["eventos"] = resumen.Eventos.Count,
                ["choques"] = resumen.Choques.Count,
            });
        }
    }
}
