/*
 * Lists the earlier tickets of the company or people tied to a current ticket, newest first, so an
 * agent can spot repeats and what was already said. ExecuteAsync first checks that the current
 * ticket is within the caller's scope. It takes the accounts either from an explicit `cuenta` or
 * from the ticket itself, loads their tickets, filters them and trims them to fifteen. It then
 * attaches each ticket's closing summary built from the service's notes. The scope dictionary from
 * AlcanceDel is fetched once and reused for every later scope check and for the notes query.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using static SabioAPI.RalbeTia.Tools.CrmHistoria;

namespace SabioAPI.RalbeTia.Tools;
/// <summary>El historial de tickets de la misma empresa.</summary>
/// <remarks>
/// crm_ficha trae a la empresa y los accesos; crm_historial_tickets trae los NOTAS de un
/// ticket puntual. Pero "esto ya me habían dicho", "lo de la última vez", "es la tercera
/// vez que me llaman por esto" necesitan VARIOS tickets: los de la misma empresa (de
/// cualquiera de sus personas), recientes primero, con el estado, el motivo y el resumen del
/// CIERRE si es que lo tiene.
/// </remarks>
public sealed class CrmHistorialClienteTool : IAgentTool
{
    public const string ToolName = "crm_historial_cliente";
    /// <summary>
    /// Maximum number of history lines returned; `cantidadTotal` in the reply shows how many there
    /// were before this cut.
    /// </summary>
    private const int Tope = 15;
    private readonly ISabioDbContextFactory dbFactory;
    private readonly ICRMTicketsService tickets;
    private readonly IConfiguration configuration;

    public CrmHistorialClienteTool(
        ISabioDbContextFactory dbFactory,
        ICRMTicketsService tickets,
        IConfiguration configuration)
    {
        this.dbFactory = dbFactory;
        this.tickets = tickets;
        this.configuration = configuration;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Los tickets anteriores de la misma empresa (de cualquiera de sus personas), del más nuevo al\r\nmás viejo, con estado, motivo y el resumen del cierre (problema, causa, solución) si lo tiene.\r\nUsala para no contradecir lo que ya se le dijo y para ver si el problema se repite. El detalle\r\nde uno se lee con `crm_ticket`.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["ticket"] = new JsonObject { ["type"] = "integer", ["description"] = "Ticket actual (se excluye de la lista)." },
                    ["cuenta"] = new JsonObject { ["type"] = "integer", ["description"] = "NUMINT de la empresa o de una persona." },
                },
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.crm.soporte",
            Limits = new ToolLimits(10_000, 30),
            RequiereAlcanceEmpresa = true,
        };
    }

    public ToolDescriptor Descriptor { get; }
    public string DescribeCall(JsonElement arguments) => "Leyendo los tickets anteriores del cliente";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        int numero = TraerEntero(arguments, "ticket") ?? 0;
        // The current ticket is mandatory even when `cuenta` is given, because it is excluded from
        // the list and anchors the scope check.
        if (numero <= 0) return ToolResult.Error("Falta el número del ticket actual.");
        IReadOnlyDictionary<string, string>? alcance = await tickets.AlcanceDel(context.Principal.Usuario, context.Principal.Alcance, cancellationToken);
        // A ticket outside the caller's scope gets the same message as one that does not exist.
        if (numero > 0 && !await tickets.TicketEnAlcance(alcance, numero, cancellationToken))
            return ToolResult.Error("Ese ticket no existe o no lo ves.");
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(context.Principal.Alias);

        List<int> cuentas;
        int? actual = null;
        int cuenta = TraerEntero(arguments, "cuenta") ?? 0;
        // An explicit account replaces the accounts derived from the ticket, and each of its
        // tickets is then checked against the scope one by one below.
        if (cuenta > 0)
        {
            cuentas = [cuenta];
        }
        else
        {
            // Without `cuenta`, the accounts come from the current ticket, which already passed
            // the scope check above.
            cuentas = await HistorialTicket.CuentasRelacionadasAsync(db, numero, cancellationToken);
            actual = await db.Database.SqlQuery<int?>($"SELECT CUENTA AS \"Valor\" FROM \"SYS_TICKET\" WHERE NUMERO = {numero}").FirstOrDefaultAsync(cancellationToken);
        }

        var filas = await HistorialTicket.TicketsPorFotocopiasAsync(db, cuentas, cancellationToken);
        HashSet<int> visibles = [];
        // Each distinct ticket number is checked once. The current ticket is always left out, and
        // TicketEnAlcance is only awaited when an explicit account was passed.
        foreach (int n in filas.Select(x => x.Numero).Distinct())
            if (n != numero && (cuenta <= 0 || await tickets.TicketEnAlcance(alcance, n, cancellationToken)))
                visibles.Add(n);
        // Tickets without a date sort as DateTime.MinValue, so they fall to the end. Among equal
        // dates the higher number comes first, and at most Tope are kept.
        var anteriores = filas.Where(x => visibles.Contains(x.Numero))
            .OrderByDescending(x => x.Fecha ?? DateTime.MinValue).ThenByDescending(x => x.Numero).Take(Tope).ToList();
        // The company name is only looked up when exactly one account was searched. The hint
        // points to crm_casos_parecidos when the scope dictionary is empty and to crm_mis_tickets
        // otherwise.
        if (anteriores.Count == 0)
            return ToolResult.Ok(new
            {
                empresa = cuentas.Count == 1 ? await NombreAsync(db, cuentas[0], cancellationToken) : null,
                cantidadTotal = 0,
                historial = Array.Empty<object>(),
                sugerencia = $"Es el primer ticket de esta empresa. Si lo que busca es otro tipo de caso,{(!alcance!.Any() ? "usá crm_casos_parecidos" : "buscá en sus tickets con crm_mis_tickets (cuenta NUMINT)")}",
            });

        HashSet<int> numeros = [.. anteriores.Select(x => x.Numero)];
        // Notes are requested only for the trimmed tickets, under the same scope, and reduced to
        // one summary per ticket number.
        Dictionary<int, string> notasPorTicket = HistorialTicket.NotasPorTicket(await tickets.NotasAsync(alcance, numeros, cancellationToken));
        // Each line reads "number state date - reason. client." plus "PROBLEMA-CAUSA-SOLUCIÓN:
        // summary." when a non-empty summary exists. Missing values become "sin estado", "fecha
        // desconocida" or "sin motivo". The whole line is passed through Empresa.Limpiar with 400,
        // and the person list is only filled when several accounts were searched.
        return ToolResult.Ok(new
        {
            empresa = cuentas.Count == 1 ? await NombreAsync(db, cuentas[0], cancellationToken) : null,
            personas = cuentas.Count > 1 ? string.Join(", ", await Empresa.PersonasConDniAsync(db, cuentas, cancellationToken)) : null,
            // Cuántos son en total, antes de recortar: si vuelven exactamente
            // los 15, la respuesta no era todo lo que había.
            cantidadTotal = filas.Count(x => visibles.Contains(x.Numero)),
            historial = anteriores.Select(x => (string?)Empresa.Limpiar($"{x.Numero} {(x.Estado is { Length: > 0 } es ? es : "sin estado")}" +
                $" {(x.Fecha is { } f ? f.ToString("dd/MM/yyyy") : "fecha desconocida")} - {x.Motivo ?? "sin motivo"}.{(x.Cliente is { Length: > 0 } cli ? $" {cli}." : "")}" +
                (notasPorTicket.TryGetValue(x.Numero, out string? resumen) && resumen.Length > 0 ? $" PROBLEMA-CAUSA-SOLUCIÓN: {resumen}." : ""), 400)).ToArray(),
            sugerencia = $"Es el primer ticket de esta empresa. Si lo que busca es otro tipo de caso,{(!alcance!.Any() ? "usá crm_casos_parecidos" : "buscá en sus tickets con crm_mis_tickets (cuenta NUMINT)")}",
        });
    }
}
