/*
 * Builds a markdown account sheet for the CRM agent from a contact's account number or phone.
 * ExecuteAsync checks channel ownership, takes the account from arguments or the screen selection,
 * then loads the ticket, when one is known, to fill in a missing account or phone. With at least
 * one of the two it asks the contact-sheet service for the sheet and writes contact lines, then
 * one block per linked company with commercial status, plan, seats and branches used against
 * contracted, and dates. The result also carries the account number and company count as extra
 * data.
 */
using SabioAPI.Interfaces.CRM;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.CRM;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// crm_cliente — la ficha 360 real. Estado comercial, plan, servicios activos, puestos y
    /// sucursales contratados contra usados, e histórico. Es la tool que evita prometerle al
    /// cliente algo que no tiene contratado. (ADR-048)
    /// </summary>
    public sealed class CrmClienteTool : IAgentTool
    {
        public const string ToolName = "crm_cliente";

        private readonly ICRMFichaContactoService _ficha;
        private readonly ICRMTicketsService _tickets;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public CrmClienteTool(
            ICRMFichaContactoService ficha,
            ICRMTicketsService tickets,
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _ficha = ficha;
            _tickets = tickets;
            _configuration = configuration;

            // The schema has no required fields: the model may pass any mix of account, ticket and
            // phone, and the missing ones are resolved in ExecuteAsync.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Ficha 360 de la cuenta del ticket o del contacto: estado comercial, plan y total\r\n" +
                    "mensual, servicios activos, puestos y sucursales contratados contra usados (con\r\n" +
                    "los flags de exceso), próximo vencimiento. Es la tool que evita prometerle al\r\n" +
                    "cliente algo que no tiene contratado.\r\n\r\n" +
                    "Pasá `cuenta` o `ticket`. Si no, usa la selección de la pantalla. Si no hay\r\n" +
                    "ninguna, pedí el número: no adivines.",
                Category = ToolCategory.Read,
                RequiredCapability = "agent.crm.soporte",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 45),
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["cuenta"] = new JsonObject { ["type"] = "integer", ["description"] = "NUMINT de la cuenta-persona del chat." },
                        ["ticket"] = new JsonObject { ["type"] = "integer", ["description"] = "Ticket del que se toma la cuenta y el teléfono, si no pasás cuenta." },
                        ["telefono"] = new JsonObject { ["type"] = "string", ["description"] = "Teléfono para cruzar empresas si la cuenta todavía no existe." }
                    }
                }
            };
        }

        public ToolDescriptor Descriptor { get; }

        public string DescribeCall(JsonElement arguments)
        {
            // Only the argument is read here, so an account taken from the screen still shows the
            // generic text.
            var cuenta = ToolArguments.GetInt(arguments, "cuenta");
            return cuenta is > 0 ? $"Leyendo la ficha de la cuenta {cuenta}" : "Leyendo la ficha del cliente";
        }

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            var rechazo = CrmAgentContexto.RechazarSiNoEsCanal(_configuration, context.Principal);
            if (rechazo is not null) return rechazo;

            var cuenta = CrmAgentContexto.CuentaDe(arguments, context.Screen) ?? 0;
            var telefono = ToolArguments.GetString(arguments, "telefono");

            // The ticket is resolved apart from the account because it is loaded even when the
            // account is already known, to print its line below.
            var ticketNumero = CrmAgentContexto.TicketDe(arguments, context.Screen);

            TicketDetalleDTO? ticket = null;
            if (ticketNumero is > 0)
            {
                ticket = await _tickets.ObtenerDetalleTicketAsync(ticketNumero.Value).ConfigureAwait(false);
                // Explicit values win: the ticket only fills an account that is still 0 and a
                // phone that is still blank, and a ticket that is not found leaves both as they
                // were.
                if (cuenta <= 0) cuenta = ticket?.CuentaNumint ?? 0;
                if (string.IsNullOrWhiteSpace(telefono)) telefono = ticket?.CuentaTelefono;
            }

            // Example: no arguments, no selection and no ticket leave account 0 and no phone, so
            // the tool returns an error asking for a number instead of guessing.
            if (cuenta <= 0 && string.IsNullOrWhiteSpace(telefono))
                return ToolResult.Error("No hay cuenta ni teléfono. Pasá `cuenta` o `ticket`, o abrí el ticket en CrmChat.");

            // The service gets both values; the account may still be 0 when only a phone is known.
            var ficha = await _ficha.ObtenerAsync(cuenta, telefono).ConfigureAwait(false);
            // The es-AR culture formats the monthly total with N2 and the dates as day/month/year.
            var cultura = CultureInfo.GetCultureInfo("es-AR");

            var sb = new StringBuilder();
            sb.Append("## Contacto\n");
            sb.Append("- Nombre: ").Append(string.IsNullOrWhiteSpace(ficha.ContactoNombre) ? "(sin nombre)" : ficha.ContactoNombre).Append('\n');
            sb.Append("- Cuenta: ").Append(ficha.ContactoNumint).Append('\n');
            if (!string.IsNullOrWhiteSpace(ficha.Telefono)) sb.Append("- Teléfono: ").Append(ficha.Telefono).Append('\n');
            sb.Append("- Agendado: ").Append(ficha.Agendado ? "sí" : "no").Append('\n');
            if (ticket is not null) sb.Append("- Ticket: ").Append(ticket.Numero).Append(" · ").Append(ticket.Titulo).Append('\n');

            // With no linked companies the sheet stops after the contact lines and warns the model
            // not to promise plan, seats or branches.
            if (ficha.Empresas.Count == 0)
            {
                sb.Append("\nSin empresas ligadas. No prometas plan, puestos ni sucursales.\n");
                var sinEmpresas = new Dictionary<string, object?> { ["cuenta"] = ficha.ContactoNumint, ["empresas"] = 0 };
                return ToolResult.Ok(sb.ToString(), sinEmpresas);
            }

            foreach (var empresa in ficha.Empresas)
            {
                sb.Append("\n## Empresa ").Append(empresa.Numint).Append(" · ").Append(empresa.Nombre).Append('\n');
                if (!string.IsNullOrWhiteSpace(empresa.Cuit)) sb.Append("- CUIT: ").Append(empresa.Cuit).Append('\n');
                sb.Append("- Estado comercial: ").Append(empresa.EstadoComercial).Append(" (").Append(empresa.NroEstado).Append(")\n");
                sb.Append("- En Empresas Admin: ").Append(empresa.EnEmpresasAdmin ? "sí" : "no").Append('\n');
                sb.Append("- Agendada a este contacto: ").Append(empresa.Agendada ? "sí" : "no").Append('\n');
                sb.Append("- Plan: ").Append(empresa.ServiciosActivos).Append(" servicio(s) activo(s), total mensual ")
                    .Append(empresa.TotalMensual.ToString("N2", cultura)).Append('\n');
                sb.Append("- Puestos: ").Append(empresa.PuestosActivos).Append(" usados / ")
                    .Append(empresa.PuestosContratados).Append(" contratados");
                // The EXCEDE markers only reflect the flags from the service; the counts are not
                // compared here.
                if (empresa.ExcedePuestos) sb.Append(" · EXCEDE");
                sb.Append('\n');
                sb.Append("- Sucursales: ").Append(empresa.SucursalesUsadas).Append(" usadas / ")
                    .Append(empresa.SucursalesContratadas).Append(" contratadas");
                if (empresa.ExcedeSucursales) sb.Append(" · EXCEDE");
                sb.Append('\n');
                // Dates are printed only when present, so a company with no expiry or last access
                // simply has fewer lines.
                if (empresa.ProximoVencimiento.HasValue)
                    sb.Append("- Próximo vencimiento: ").Append(empresa.ProximoVencimiento.Value.ToString("dd/MM/yyyy", cultura)).Append('\n');
                if (empresa.UltimoAcceso.HasValue)
                    sb.Append("- Último acceso: ").Append(empresa.UltimoAcceso.Value.ToString("dd/MM/yyyy HH:mm", cultura)).Append('\n');
            }

            // The extra data uses the account number returned in the sheet, not the one that was
            // requested.
            var extra = new Dictionary<string, object?> { ["cuenta"] = ficha.ContactoNumint, ["empresas"] = ficha.Empresas.Count };
            return ToolResult.Ok(sb.ToString(), extra);
        }
    }
}
