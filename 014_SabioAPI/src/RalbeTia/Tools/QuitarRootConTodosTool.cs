/*
 * Exposes an agent tool that takes people off supervisor while asking the user service to keep
 * their access through a group permission pack. ExecuteAsync first rejects a call scoped to
 * another company, then maps the JSON arguments into a UsuarioQuitarRootRequestDTO. It passes that
 * request to IUsuariosIAService.QuitarRootConTodosAsync together with the principal's data alias
 * and the session. When the result reports a draft, it emits the draft before replying. The reply
 * is a plain-text summary per person plus a small dictionary of counters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools
{
    // Clásico de Soporte Sabio: le saco el superadmin a mucha gente y mantengo
    // todos los permisos. El pack de permisos se crea o reusa en un grupo
    // (por defecto Administradores) con todas las pantallas de esta empresa
    // (menos las de supervisor) y se mete a la gente ahí. No graba: entra al
    // borrador.
    public sealed class QuitarRootConTodosTool : IAgentTool
    {
        /// <summary>
        /// Public so other code can refer to the tool by name; the descriptor below reuses the same
        /// constant.
        /// </summary>
        public const string ToolName = "quitar_root_con_todos";

        private readonly IUsuariosIAService _usuarios;

        public QuitarRootConTodosTool(IUsuariosIAService usuarios)
        {
            // The descriptor is built once per instance, and the schema marks no property as
            // required, so any of the five arguments may be missing from a call.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Clásico: sacar supervisor y que siga pudiendo todo. El pack NO va\r\n" +
                    "a la persona (PERUSUARIOS no se reutiliza). Se crea o reusa el\r\n" +
                    "grupo Administradores, se le ponen todas las pantallas de esta\r\n" +
                    "empresa (menos las de supervisor) y se mete a la gente ahí. El\r\n" +
                    "próximo que baje de root entra al mismo grupo.\r\n" +
                    "Les saca el tilde y los particulares. No dejes la empresa sin\r\n" +
                    "un supervisor. No graba: entra al borrador.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["logins"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Pista de cada persona (login, nombre, mail). El pipeline resuelve."
                        },
                        ["numeros"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "integer" },
                            ["description"] = "NUMERO a derootear."
                        },
                        ["todos_los_roots"] = new JsonObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "Si true, todos los supervisores salvo except_logins, soporte Sabio y la tienda."
                        },
                        ["except_logins"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Quedan supervisores (dueño, soporte)."
                        },
                        ["grupo"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Grupo del pack. Default Administradores."
                        }
                    }
                },
                Category = ToolCategory.Ticket,
                RequiredCapability = "agent.usuarios",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(8000, 60)
            };
            _usuarios = usuarios;
        }

        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Returns a fixed label whatever the arguments are.
        /// </summary>
        public string DescribeCall(JsonElement arguments) =>
            "Armando el cambio de supervisor";

        public async Task<ToolResult> ExecuteAsync(
            JsonElement arguments,
            ToolExecutionContext context,
            CancellationToken cancellationToken)
        {
            // Checked before any argument is read, so a call scoped to another company returns the
            // helper's rejection without reaching the service.
            var rechazo = UsuarioToolJson.SiMiraOtraEmpresa(context);
            if (rechazo is not null)
            {
                return rechazo;
            }

            // Each field comes from the schema property of the same name; a blank or
            // whitespace-only grupo is sent as null through EmptyToNull rather than as an empty
            // name.
            var request = new UsuarioQuitarRootRequestDTO
            {
                Logins = UsuarioToolJson.Textos(arguments, "logins"),
                Numeros = UsuarioToolJson.Numeros(arguments, "numeros"),
                TodosLosRoots = UsuarioToolJson.Flag(arguments, "todos_los_roots"),
                ExceptLogins = UsuarioToolJson.Textos(arguments, "except_logins"),
                GrupoNombre = EmptyToNull(UsuarioToolJson.Texto(arguments, "grupo"))
            };

            // The principal's data alias and the session read from the context travel with the
            // request to the service.
            var resultado = await _usuarios
                .QuitarRootConTodosAsync(
                    context.Principal.AliasDatos,
                    request,
                    UsuarioToolJson.Sesion(context),
                    cancellationToken)
                .ConfigureAwait(false);

            // On failure the service message becomes the error text, or a fixed fallback when the
            // message is null, and RechazoConEstado wraps it with the service and context.
            if (!resultado.Success)
            {
                return ToolResult.Error(UsuarioToolJson.RechazoConEstado(
                    _usuarios, context,
                    resultado.Mensaje ?? "No se pudo sacar el supervisor."));
            }

            // Draft emission only happens on success and only when the result says there is a
            // draft, and it completes before the reply text is built.
            if (resultado.HayBorrador)
            {
                await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken)
                    .ConfigureAwait(false);
            }

            var sb = new StringBuilder();
            // The lead word follows Aplicado: "Listo." when the change was applied, "Previa." when
            // it is only a preview.
            sb.Append(resultado.Aplicado ? "Listo. " : "Previa. ");
            sb.Append(resultado.Mensaje).Append('\n');
            if (!string.IsNullOrWhiteSpace(resultado.GrupoNombre))
            {
                sb.Append("Grupo del pack: ")
                  .Append(resultado.GrupoNombre).Append('\n');
            }
            sb.Append("Pantallas en el grupo: ").Append(resultado.UseCasesOtorgados);
            // The blocked count is shown only when positive; with 40 granted and 3 blocked the
            // line reads "Pantallas en el grupo: 40. 3 siguen solo para supervisores."
            if (resultado.UseCasesBloqueadosOmitidos > 0)
            {
                sb.Append(". ").Append(resultado.UseCasesBloqueadosOmitidos)
                  .Append(" siguen solo para supervisores");
            }
            sb.Append(".\n");

            foreach (var fila in resultado.Filas)
            {
                // The name goes in parentheses only when present; a row with a blank name shows
                // the login alone.
                var quien = string.IsNullOrWhiteSpace(fila.Nombre)
                    ? fila.Login : fila.Login + " (" + fila.Nombre + ")";
                // Accion "omitido" means left as is, "aplicar" means applied, and any other value
                // gets the conditional "se aplicaría" wording.
                sb.Append("- ").Append(quien).Append(": ")
                  .Append(fila.Accion == "omitido" ? "se deja como está"
                        : fila.Accion == "aplicar" ? "se aplica" : "se aplicaría");
                // The reason is appended after a dash only when the row carries one.
                if (!string.IsNullOrWhiteSpace(fila.Motivo))
                {
                    sb.Append(" — ").Append(fila.Motivo);
                }
                sb.Append('\n');
            }
            // The remaining supervisors are listed only when there is at least one, joined with
            // commas.
            if (resultado.RootsQueQuedan.Count > 0)
            {
                sb.Append("Siguen como supervisores: ")
                  .Append(string.Join(", ", resultado.RootsQueQuedan)).Append(".\n");
            }

            // The text is passed through ConEstadoDelBorrador with the service and context before
            // returning. The dictionary carries the applied flag, the row count, the screens
            // granted and the group name.
            return ToolResult.Ok(
                UsuarioToolJson.ConEstadoDelBorrador(_usuarios, context, sb.ToString()),
                new Dictionary<string, object?>
                {
                    ["aplicado"] = resultado.Aplicado,
                    ["filas"] = resultado.Filas.Count,
                    ["usecases"] = resultado.UseCasesOtorgados,
                    ["grupo"] = resultado.GrupoNombre
                });
        }

        /// <summary>
        /// Null, empty and whitespace-only strings become null; any other string comes back
        /// unchanged and untrimmed.
        /// </summary>
        private static string? EmptyToNull(string? s) =>
            string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
