/*
 * Sends the contact a Mercado Pago payment link for the quoted total through the chat, after a
 * fixed series of gates. EjecutarAsync first refuses contacts who are not scheduled to a company,
 * and contacts who are at the daily link count kept on the shared Turno. It then refuses contacts
 * tied to more than one company in the database. Next it asks the funnel service whether the
 * ticket is a sale with a positive amount, and checks that amount against the agent's cap. Only
 * after every gate passes does it raise the counter and call the collections service, and whether
 * the link was sent picks the success or error reply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.WhatsAppIA;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.CrmAgentesIA;

/// <summary>
/// Herramienta de venta: le manda al contacto el link de pago de <b>Mercado Pago</b> por el total del
/// presupuesto, por la charla. TOCA PLATA: escala a una persona si el importe pasa el tope del agente
/// y rechaza si no hay presupuesto o si no está agendado — igual que <c>cotizar</c>.
/// </summary>
public sealed class CrmAgenteIALinkDePago : CrmAgenteIAHerramienta
{
    /// <summary>
    /// Compared against Turno.LinksDia: with 5, the sixth request in a day is refused before any
    /// database or service call.
    /// </summary>
    private const int MaxPorDia = 5;

    public CrmAgenteIALinkDePago(CrmAgenteIATurno turno, ICrmCobrosService cobros, ICrmEmbudoService embudo, ISabioDbContextFactory dbFactory)
        : base(turno)
    {
        _cobros = cobros;
        _embudo = embudo;
        _dbFactory = dbFactory;
    }

    private readonly ICrmCobrosService _cobros;
    private readonly ICrmEmbudoService _embudo;
    private readonly ISabioDbContextFactory _dbFactory;

    public override string Clave => "link_de_pago";
    public override IReadOnlyCollection<string> Propositos { get; } = ["ventas"];

    public override ToolDescriptor Descriptor { get; } = new()
    {
        Name = "link_de_pago",
        Description = "Le manda al contacto, por la charla, el link de pago de Mercado Pago por el total del presupuesto. Usalo cuando\r\nya está cotizado y quiere pagar. El link le llega solo: no lo pegues en tu respuesta.",
        ParametersSchema = Esquema(new JsonObject()),
        Category = ToolCategory.Informational, RequiredCapability = "agent.crm-agente", Limits = new ToolLimits(500, 60),
    };

    protected override async Task<ToolResult> EjecutarAsync(JsonElement arguments, CancellationToken ct)
    {
        if (!Turno.Agendado) return ToolResult.Error("El contacto todavía no está agendado a una empresa: pasale la charla a una persona.");
        if (Turno.LinksDia >= MaxPorDia) return ToolResult.Error("Ya le mandaste muchos links hoy: pasale la charla a una persona.");

        try
        {
            // The context is disposed at the end of the block, before the funnel and collections
            // calls. A null list or a single company passes; only a Count above 1 stops.
            await using (var db = _dbFactory.CreateDbContext(Turno.Alias))
            {
                var empresas = await CrmEmbudoService.EmpresasDelContactoAsync(db, Turno.Cuenta, ct);
                if (empresas is { Count: > 1 }) return ToolResult.Error("El contacto está agendado a más de una empresa y no se sabe quién paga: pasale la charla a una persona.");
            }
            var venta = await _embudo.VentaAsync(Turno.Alias, Turno.Ticket, ct);
            // `is not > 0` also rejects a null Importe, so a sale with no amount is treated as not
            // yet quoted.
            if (!venta.EsVenta || venta.Importe is not > 0) return ToolResult.Error("Todavía no hay un presupuesto: primero cotizale.");
            // Tope del agente para mandar el link.
            if (Turno.Agente.MontoMaximoLink > 0 && venta.Importe > Turno.Agente.MontoMaximoLink)
                return ToolResult.Error("El importe pasa el tope para que mandes el link: pasale la charla a una persona.");

            // The counter rises before the send, so a link that fails to arrive, or a call that
            // throws, still counts toward the daily cap.
            Turno.LinksDia++;
            // The request is sent empty. The amount and due date in the reply come from the
            // service result, not from venta.Importe.
            var r = await _cobros.LinkDePagoAsync(Turno.Alias, Turno.Ticket, new CrmLinkPagoPedidoDTO(), ct);
            return r.Enviado
                ? ToolResult.Ok($"Listo: le llegó el link de pago por {WiaTexto.Plata(r.Importe)}, vence el {r.Vence:dd/MM 'a las' HH:mm}. No pegues el link.")
                : ToolResult.Error("El link no le llegó: decile que una persona se lo manda y pasale la charla a una persona.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { return NoSePudo("mandar el link de pago", ex); }
    }
}
