/*
 * Three agent tools for debt collection are defined here. An abstract base works out which single
 * company a contact belongs to. A read tool reports that company's overdue documents and account
 * balance, and an action tool sends a payment link for the overdue amount or for part of it. Both
 * concrete tools call EmpresaAsync first and, if it returns a message, return that message as an
 * error without asking for balances. Balances and links come from ICrmCobrosService, keyed by the
 * turn's Alias and the resolved company, while the turn supplies the ticket and the agent's
 * per-link cap.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.RalbeTia.WhatsAppIA;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.CrmAgentesIA
{
    /// <summary>Base de las herramientas de cobranza: resuelve de qué empresa es el contacto con
    /// <see cref="SabioAPI.Services.CRM.CrmEmbudoService"/>. Si no se puede saber a una sola empresa, no se le dan datos de
    /// cuentas y se le pasa la charla a una persona.</summary>
    public abstract class CrmAgenteIACobranza : CrmAgenteIAHerramienta
    {
        /// <summary>
        /// Creates a database context per alias; EmpresaAsync creates one per call and disposes it
        /// at the end of that call.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;

        protected CrmAgenteIACobranza(CrmAgenteIATurno turno, ISabioDbContextFactory dbFactory) : base(turno)
        {
            _dbFactory = dbFactory;
        }

        /// <summary>
        /// Both derived tools inherit this single-entry purpose list, so they share the "cobranzas"
        /// tag.
        /// </summary>
        public override IReadOnlyCollection<string> Propositos { get; } = ["cobranzas"];

        /// <summary>
        /// Returns either a company with a null message, or 0 with a message written for the model.
        /// Callers must test the message rather than the number, because the company is 0 in every
        /// failure.
        /// </summary>
        protected async Task<(int Empresa, string FalloNoAplica)> EmpresaAsync(CancellationToken ct)
        {
            // An unscheduled contact is turned away before any query, so no account data is read
            // for it.
            if (!Turno.Agendado)
            {
                return (0, "El contacto todavía no está agendado a una empresa: no le des datos de cuentas; pasale la charla a una persona.");
            }

            await using var db = _dbFactory.CreateDbContext(Turno.Alias);
            // The ticket's relation row gives a fallback account. FirstOrDefaultAsync yields 0
            // when the ticket has no relation, which makes the zero-company case below fail.
            int cuenta = await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Numero == Turno.Ticket)
                .Select(r => r.Cuenta)
                .FirstOrDefaultAsync(ct);
            // La empresa a la que el contacto está agendado; si no aparece ninguna, la cuenta de su relación.
            List<int> empresas = await CrmEmbudoService.EmpresasDelContactoAsync(db, cuenta, ct);
            // The case order matters. Exactly one company wins; with none, a positive relation
            // account is used; with none and account 0, the contact is unknown; with two or more,
            // no company is picked. Example: companies [] with account 42 give (42, null), while
            // companies [7, 9] give (0, message).
            return empresas.Count switch
            {
                1 => (empresas[0], null),
                0 when cuenta > 0 => (cuenta, null),
                0 => (0, "No se sabe de qué empresa es el contacto: pasale la charla a una persona."),
                _ => (0, "El contacto está agendado a más de una empresa: no le des saldos; pasale la charla a una persona para que lo vea.")
            };
        }
    }

    /// <summary>Lo que tiene vencido la empresa del contacto, comprobante por comprobante, y el saldo total de su cuenta
    /// corriente.</summary>
    public sealed class CrmAgenteIASaldoVencido : CrmAgenteIACobranza
    {
        private readonly ICrmCobrosService _cobros;
        /// <summary>
        /// At most this many overdue documents are listed one by one; the rest are summed up as a
        /// count.
        /// </summary>
        private const int Detallados = 8;

        public CrmAgenteIASaldoVencido(CrmAgenteIATurno turno, ISabioDbContextFactory dbFactory, ICrmCobrosService cobros)
            : base(turno, dbFactory)
        {
            _cobros = cobros;
            // The tool takes no parameters, hence the empty properties object, and it is
            // registered in the read category.
            Descriptor = new global::RalbeTia.Sdk.Tools.ToolDescriptor
            {
                Name = "saldo_vencido",
                Description = "Lo que debe vencido la empresa del contacto (comprobante, vencimiento y saldo de cada uno, los más viejos primero)\r\ny el saldo total de la cuenta corriente. Usalo antes de hablar de lo que debe: nunca inventes ni redondees.",
                ParametersSchema = Esquema(new System.Text.Json.Nodes.JsonObject()),
                Category = global::RalbeTia.Sdk.Tools.ToolCategory.Read,
                RequiredCapability = "agent.crm-agente",
                Limits = new global::RalbeTia.Sdk.Tools.ToolLimits(2000, 60)
            };
        }

        public override string Clave => "saldo_vencido";
        public override global::RalbeTia.Sdk.Tools.ToolDescriptor Descriptor { get; }

        protected override async Task<global::RalbeTia.Sdk.Tools.ToolResult> EjecutarAsync(System.Text.Json.JsonElement arguments, CancellationToken ct)
        {
            var (empresa, falla) = await EmpresaAsync(ct);
            if (falla is not null)
            {
                return global::RalbeTia.Sdk.Tools.ToolResult.Error(falla);
            }

            var saldo = await _cobros.SaldoAsync(Turno.Alias, empresa, ct);
            var sb = new System.Text.StringBuilder();
            // A Vencido of zero or less counts as nothing overdue, and the itemised list is
            // skipped.
            if (saldo.Vencido <= 0)
            {
                sb.Append("No tiene saldo vencido. ");
            }
            else
            {
                sb.Append($"Vencido: {WiaTexto.Plata(saldo.Vencido)}.\n");
                // Documents are listed in the order the service returns them. Example: 11 overdue
                // documents print 8 lines and then "y 3 comprobantes más".
                foreach (var c in saldo.Vencidos.Take(Detallados))
                {
                    // The due-date clause is added only when Vence has a value; both dates use
                    // dd/MM/yyyy.
                    sb.Append($"• {c.Comprobante} del {c.Fecha:dd/MM/yyyy}{(c.Vence is { } v ? $", venció el {v:dd/MM/yyyy}" : "")}: {WiaTexto.Plata(c.Saldo)}\n");
                }
                if (saldo.Vencidos.Count > Detallados)
                {
                    sb.Append($"• y {saldo.Vencidos.Count - Detallados} comprobantes más.\n");
                }
            }
            // The sign of Total picks the wording: positive is a debt, negative is a credit shown
            // negated, and zero means the account is up to date. Example: a Total of -1500 is
            // reported as 1500 in the contact's favour.
            sb.Append(saldo.Total > 0 ? $"Saldo total de la cuenta corriente: {WiaTexto.Plata(saldo.Total)}." : saldo.Total < 0 ? $"Tiene {WiaTexto.Plata(-saldo.Total)} a favor." : "La cuenta está al día.");
            // The payment-link hint is added only when something is overdue. PuedeCobrar decides
            // whether the model is pointed to link_de_saldo or told that a person will explain how
            // to pay.
            if (saldo.Vencido > 0)
            {
                sb.Append(saldo.PuedeCobrar ? " Le podés mandar el link de pago (link_de_saldo)." : " No se puede mandar link de pago: decile que una persona le pasa cómo pagar.");
            }
            return global::RalbeTia.Sdk.Tools.ToolResult.Ok(sb.ToString());
        }
    }

    /// <summary>Le manda por la charla el link de pago de Mercado Pago de lo vencido. Si se lo pide por una parte, tiene que
    /// ser mayor a cero y no pasar el saldo; el agente puede tener un tope por link.</summary>
    public sealed class CrmAgenteIALinkDeSaldo : CrmAgenteIACobranza
    {
        private readonly ICrmCobrosService _cobros;

        public CrmAgenteIALinkDeSaldo(CrmAgenteIATurno turno, ISabioDbContextFactory dbFactory, ICrmCobrosService cobros)
            : base(turno, dbFactory)
        {
            _cobros = cobros;
            // Declares one optional numeric parameter, importe, and registers the tool in the
            // action category.
            Descriptor = new global::RalbeTia.Sdk.Tools.ToolDescriptor
            {
                Name = "link_de_saldo",
                Description = "Le manda al contacto, por la charla, el link de pago de Mercado Pago de lo vencido de su empresa. Si quiere\r\npagar sólo una parte, pasá el importe. El link le llega solo: no lo pegues en tu respuesta.",
                ParametersSchema = Esquema(new System.Text.Json.Nodes.JsonObject
                {
                    ["importe"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "number",
                        ["description"] = "Sólo si paga una parte: cuánto. Sin importe, todo lo vencido."
                    }
                }),
                Category = global::RalbeTia.Sdk.Tools.ToolCategory.Action,
                RequiredCapability = "agent.crm-agente",
                Limits = new global::RalbeTia.Sdk.Tools.ToolLimits(500, 60)
            };
        }

        public override string Clave => "link_de_saldo";
        public override global::RalbeTia.Sdk.Tools.ToolDescriptor Descriptor { get; }

        protected override async Task<global::RalbeTia.Sdk.Tools.ToolResult> EjecutarAsync(System.Text.Json.JsonElement arguments, CancellationToken ct)
        {
            var (empresa, falla) = await EmpresaAsync(ct);
            if (falla is not null)
            {
                return global::RalbeTia.Sdk.Tools.ToolResult.Error(falla);
            }

            // importe is read only when it is present, is a JSON number and fits a decimal. A
            // string, a missing property or an out-of-range number all become null, which means
            // the full overdue amount.
            decimal? importe = arguments.TryGetProperty("importe", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number && m.TryGetDecimal(out var v)
                ? v
                : null;
            // Only the two exception types caught below become a tool error; any other exception
            // propagates.
            try
            {
                // El tope es la decisión del dueño del agente: jamás se le cobra más sólo porque lo pide.
                var antes = await _cobros.SaldoAsync(Turno.Alias, empresa, ct);
                // A partial amount must be positive and no more than the larger of Total and
                // Vencido. Example: with Total 1000 and Vencido 600, an importe of 800 passes,
                // while 1200 and 0 are refused.
                if (importe is { } p && (p <= 0 || p > Math.Max(antes.Total, antes.Vencido)))
                {
                    return global::RalbeTia.Sdk.Tools.ToolResult.Error($"El importe tiene que ser mayor a cero y no pasar el saldo de la cuenta ({WiaTexto.Plata(Math.Max(antes.Total, antes.Vencido))}).");
                }
                // Without importe, the amount checked against the cap is the whole Vencido, so the
                // cap also applies to a full-balance link.
                decimal aCobrar = importe ?? antes.Vencido;
                // A MontoMaximoLink of 0 or less means there is no cap. Example: with a cap of 500
                // and Vencido 600, a request with no importe is refused.
                if (Turno.Agente.MontoMaximoLink > 0 && aCobrar > Turno.Agente.MontoMaximoLink)
                {
                    return global::RalbeTia.Sdk.Tools.ToolResult.Error("El importe pasa el tope para que mandes el link: pasale la charla a una persona.");
                }

                // The service receives the original importe, which may be null, not aCobrar; the
                // ticket tells it which chat gets the link.
                var link = await _cobros.LinkDeSaldoAsync(Turno.Alias, empresa, new CrmLinkSaldoPedidoDTO
                {
                    Ticket = Turno.Ticket,
                    Importe = importe
                }, ct);
                // The amount and expiry reported come from the service's result, not from the
                // local figures. A link that was not sent is reported as an error that asks for a
                // handover to a person.
                return link.Enviado
                    ? global::RalbeTia.Sdk.Tools.ToolResult.Ok($"Listo: le llegó el link de pago por {WiaTexto.Plata(link.Importe)}, vence el {link.Vence:dd/MM 'a las' HH:mm}. No pegues el link.")
                    : global::RalbeTia.Sdk.Tools.ToolResult.Error("El link no le llegó: decile que una persona se lo manda y pasale la charla a una persona.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                // The failure goes to the base's NoSePudo together with a description of the
                // action and the exception.
                return NoSePudo("mandar el link del saldo", ex);
            }
        }
    }
}
