/*
 * Finds up to six start times when the user and the named people are all free. ExecuteAsync
 * resolves the names against the agenda data, always includes the current user, and normalises the
 * day range, duration and daily hours. It asks the agenda service for the busy intervals of
 * everyone involved. It then scans the days in half-hour steps, keeping options apart and at most
 * two per day. The reply lists each option with an id of the form yyyy-MM-ddTHH:mm, which the text
 * tells the model to show with `elegir` and then split into fecha and hora for agenda_crear.
 */
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Agenda;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Busca horarios libres en común entre el usuario y otros, en un rango de días y un horario
/// que se acota día por día (lunes a viernes, de 9 a 18). De los demás sólo mira si están libres u
/// ocupados, nunca qué tienen.</summary>
public sealed class AgendaDisponibilidadTool : IAgentTool
{
    public const string ToolName = "agenda_disponibilidad";

    /// <summary>
    /// This is the total across all days, and both scanning loops stop as soon as it is reached.
    /// </summary>
    private const int MaxOpciones = 6;

    private IAgendaService agendaService;
    private AgendaSelrovikService selrovikService;

    public ToolDescriptor Descriptor { get; }

    public AgendaDisponibilidadTool(IAgendaService agenda, AgendaSelrovikService selrovik)
    {
        agendaService = agenda;
        selrovikService = selrovik;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = """
                Busca horarios libres EN COMÚN para juntarse: el usuario y las personas que nombre (usuarios del
                sistema). Lo calcula con la agenda de cada uno; de los demás sólo sabe libre u ocupado, nunca qué
                tienen (no lo inventes ni lo preguntes). Para "¿cuándo podemos juntarnos José, Ana y yo esta
                semana?", "buscame un hueco de una hora con Pablo", "¿qué día tengo la tarde libre?".

                Devuelve hasta 6 opciones, cada una con su id. Mostralas con `elegir` (id tal cual, texto el que
                viene) y, cuando elija, creá el evento con agenda_crear en ese día y hora con las mismas personas.
                Si pidió "agendalo en el primer hueco", creálo directo en la primera, sin elegir.

                Sin rango: de ahora a 7 días. Horario: 09:00 a 18:00, lunes a viernes, salvo que pida otro ("a la
                tarde" = 14:00 a 18:00; "a la mañana" = 09:00 a 13:00). Sin duración: 60 minutos.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["personas"] = AgendaToolComun.Textos("Los otros usuarios que tienen que estar (nombre como lo dijo). El usuario siempre cuenta."),
                    ["desde"] = AgendaToolComun.Campo("string", "Desde qué día, como lo dijo (\"el lunes\", \"mañana\") o yyyy-MM-dd."),
                    ["hasta"] = AgendaToolComun.Campo("string", "Hasta qué día, igual."),
                    ["duracion_minutos"] = AgendaToolComun.Campo("integer", "Cuánto tiene que durar el hueco (15 a 480). Default 60."),
                    ["hora_desde"] = AgendaToolComun.Campo("string", "Desde qué hora del día, HH:mm. Default 09:00."),
                    ["hora_hasta"] = AgendaToolComun.Campo("string", "Hasta qué hora del día, HH:mm. Default 18:00."),
                    ["fines_de_semana"] = AgendaToolComun.Campo("boolean", "true = también sábados y domingos.")
                }
            },
            Category = ToolCategory.ReadExternal,
            RequiredCapability = "agent.agenda",
            Grupo = GruposDeTools.Agenda,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(5000, 30)
        };
    }

    public string DescribeCall(JsonElement arguments) => "Buscando horarios libres";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        ToolResult corte = AgendaToolComun.Cortar(selrovikService, context, false);
        if (corte != null) return corte;

        var datos = await agendaService.ObtenerAsync();
        if (!datos.Success) return ToolResult.Error(datos.Error?.Detail ?? "No se pudo abrir la agenda.");

        (List<int> personas, string error, List<string> notas) = AgendaToolComun.Personas(AgendaToolComun.Lista(arguments, "personas"), datos);
        if (error != null) return ToolResult.Error(error);

        // The current user goes first and Distinct drops them if they also named themselves, so
        // the header below starts with "vos".
        var usuarios = personas.Prepend(datos.Usuario).Distinct().ToList();

        DateTime ahora = AgendaToolComun.Ahora();
        // Without "desde" the range starts today, and without "hasta" it ends seven days after the
        // start.
        DateTime desde = AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "desde"), ahora) ?? ahora.Date;
        DateTime hasta = AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "hasta"), ahora) ?? desde.AddDays(7);
        // A reversed range is swapped, a start in the past moves to today, and a span longer than
        // 31 days is cut: asking for 40 days keeps only the first 31 after the start.
        if (hasta < desde) (desde, hasta) = (hasta, desde);
        if (desde < ahora.Date) desde = ahora.Date;
        if ((hasta - desde).TotalDays > 31) hasta = desde.AddDays(31);

        // An out-of-range duration is clamped rather than rejected: 10 becomes 15, 600 becomes
        // 480, and a missing value becomes 60.
        int duracion = Math.Clamp(ToolArguments.GetInt(arguments, "duracion_minutos") ?? 60, 15, 480);
        TimeSpan horaDesde = AgendaToolComun.Hora(ToolArguments.GetString(arguments, "hora_desde")) ?? TimeSpan.FromHours(9);
        TimeSpan horaHasta = AgendaToolComun.Hora(ToolArguments.GetString(arguments, "hora_hasta")) ?? TimeSpan.FromHours(18);
        // For example, 09:00 to 09:30 with 60 minutes fails here instead of producing no options.
        if (horaHasta - horaDesde < TimeSpan.FromMinutes(duracion))
            return ToolResult.Error("Entre hora_desde y hora_hasta no entra esa duración.");

        bool finde = ToolArguments.GetBool(arguments, "fines_de_semana") ?? false;

        (List<AgendaOcupado> ocupados, string error2) = await agendaService.OcupadoAsync(usuarios, desde, hasta);
        if (error2 != null) return ToolResult.Error(error2);

        // Paso en media hora: un hueco de 60 en una oficina no necesita empezar cada 15. Y dos
        // opciones seguidas no pueden ser la misma con poco desfase: deja una cada dos horas
        // (o cada #duración, si el hueco dura más), y a lo sumo dos por día.
        var huecos = new List<DateTime>();
        // Days are compared by date, so the last day is included whatever its time.
        for (DateTime d1 = desde.Date; d1 <= hasta.Date && huecos.Count < MaxOpciones; d1 = d1.AddDays(1))
        {
            if (!finde && (d1.DayOfWeek == DayOfWeek.Saturday || d1.DayOfWeek == DayOfWeek.Sunday)) continue;

            DateTime inicio = d1 + horaDesde;
            // Today starts at the next full half hour, never at the current minute: 10:10 gives
            // 10:30, and both 10:30 and 10:40 give 11:00. If that is earlier than hora_desde,
            // hora_desde is kept.
            if (d1 == ahora.Date)
            {
                // Desde la próxima media hora cerrada.
                var listo = new DateTime(ahora.Year, ahora.Month, ahora.Day, ahora.Hour, 0, 0)
                    .AddMinutes(ahora.Minute < 30 ? 30 : 60);
                if (listo > inicio) inicio = listo;
            }

            int en_este_dia = 0;
            // A candidate must end by hora_hasta: with 09:00 to 18:00 and 60 minutes, the last
            // start tried is 17:00.
            for (DateTime t = inicio; t.AddMinutes(duracion) <= d1 + horaHasta && en_este_dia < 2 && huecos.Count < MaxOpciones; t = t.AddMinutes(30))
            {
                DateTime fin = t.AddMinutes(duracion);
                // Any busy interval of any participant blocks the candidate. The comparison is
                // strict, so a meeting that ends exactly at t does not block a slot starting at t.
                if (ocupados.Any(o => o.Desde < fin && o.Hasta > t)) continue;
                // The gap is measured only from the last accepted option on the same day. With 60
                // minutes after an option at 09:00, the next allowed start is 11:00; with 180
                // minutes it is 12:00.
                if (huecos.Count > 0 && huecos[^1].Date == d1 && t < huecos[^1].AddMinutes(Math.Max(duracion, 120))) continue;
                huecos.Add(t);
                en_este_dia++;
            }
        }

        var sb = new StringBuilder();
        // Other participants are named from datos.Usuarios, and "usuario N" is used when the
        // number is not found there.
        sb.Append("Para ").Append(string.Join(", ", usuarios.Select(u =>
            u == datos.Usuario ? "vos" : datos.Usuarios.FirstOrDefault(x => x.Numero == u)?.Nombre ?? $"usuario {u}")))
          .Append($", {duracion} min, de {horaDesde:hh\\:mm} a {horaHasta:hh\\:mm}")
          .Append(finde ? string.Empty : " de lunes a viernes")
          .Append($", del {desde:dd/MM} al {hasta:dd/MM} (hoy es {AgendaToolComun.AhoraTexto()}).\n");
        // The notes come from AgendaToolComun.Personas along with the resolved numbers, and are
        // passed on for the model to relay.
        if (notas.Count > 0) sb.Append("Para decirle al usuario: ").Append(string.Join("; ", notas)).Append(".\n");

        // With no options, the text asks the model to suggest widening the search and reports
        // opciones = 0.
        if (huecos.Count == 0)
        {
            sb.Append("No hay ningún hueco en común. Decíselo en una línea y ofrecé ampliar el rango, acortar la duración o probar otro horario.");
            return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["opciones"] = 0 });
        }

        sb.Append("Libres en común:\n");
        foreach (DateTime inicio in huecos)
        {
            // The day is formatted twice in the AgendaToolComun.Ar culture so that only its first
            // character is capitalised.
            string dia = char.ToUpper(inicio.ToString("dddd d/M", AgendaToolComun.Ar)[0]) + inicio.ToString("dddd d/M", AgendaToolComun.Ar)[1..];
            // The id is the start in yyyy-MM-ddTHH:mm. The closing instruction tells the model to
            // split it into the date and time that agenda_crear receives.
            sb.Append("- id ").Append(inicio.ToString("yyyy-MM-ddTHH:mm")).Append(" · ").Append(dia)
              .Append($", {inicio:HH\\:mm} a {inicio.AddMinutes(duracion):HH\\:mm}").Append('\n');
        }
        sb.Append("\nMostralas con `elegir` (id y texto tal cual). Al elegir: agenda_crear con fecha = la parte ")
          .Append($"yyyy-MM-dd del id, hora = HH:mm, duracion_minutos {duracion} y las mismas personas.");

        // The option count goes back in the data as well as in the text.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["opciones"] = huecos.Count });
    }
}
