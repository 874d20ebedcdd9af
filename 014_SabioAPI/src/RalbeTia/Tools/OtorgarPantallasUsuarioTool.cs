/*
 * Exposes an agent tool that works out which Security screens to grant to or remove from one user,
 * and adds the change to the draft preview instead of saving it. ExecuteAsync first stops calls
 * aimed at another company. It then builds a request from the JSON arguments with the
 * UsuarioToolJson helpers, hands it to IUsuariosIAService.OtorgarPantallasAsync and, when the
 * service reports a draft, emits that draft. Last, it composes a text reply: at most 40 screens,
 * unmatched hints and the count of reserved screens, wrapped with the draft status. The structured
 * data returns the applied flag, the screen count and the login.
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
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Las pantallas sueltas de un usuario en Seguridad: otorgar o quitar.
    /// No graba: suma el cambio a la vista previa del borrador.
    /// </summary>
    public sealed class OtorgarPantallasUsuarioTool : IAgentTool
    {
        /// <summary>
        /// Descriptor uses this constant as the tool name, so the name is defined in one place.
        /// </summary>
        public const string ToolName = "otorgar_pantallas";

        /// <summary>
        /// Resolves and drafts the change, and is also passed to the UsuarioToolJson helpers that
        /// add rejection and draft status text.
        /// </summary>
        private readonly IUsuariosIAService _usuarios;

        public OtorgarPantallasUsuarioTool(IUsuariosIAService usuarios)
        {
            _usuarios = usuarios;
        }

        /// <summary>
        /// The schema lists no required properties, so any argument may be missing. ExecuteAsync
        /// supplies the defaults. The long Description is guidance text for the model and is not
        /// enforced here.
        /// </summary>
        public ToolDescriptor Descriptor { get; } = new()
        {
            Name = ToolName,
            Description =
                "Excepción: un permiso puntual o sacar a alguien de un grupo.\r\n" +
                "Un oficio (pesaje, remitos, facturas) o un pack entero van a\r\n" +
                "`grabar_grupo` / `quitar_root_con_todos`: el pack vive en el\r\n" +
                "grupo, no en PERUSUARIOS. Abrir o sacar en Seguridad (PERUSUARIOS\r\n" +
                "y USUXGRU), no el árbol visual del menú. quien = nombre/mail.\r\n" +
                "pistas = frases (Tesorería, Logística, consulta de stock). Si la\r\n" +
                "pista es un grupo, toca el grupo. quitar=true saca. Si ya las\r\n" +
                "tenía (o no las tenía al sacar), no armes ficha.\r\n" +
                "Pedí la pantalla lo más precisa que puedas: una palabra suelta\r\n" +
                "(\"ventas\") puede abrir un módulo entero. Cada fila trae su\r\n" +
                "código [ENTRE CORCHETES]: con el código entra esa pantalla\r\n" +
                "sola; por el nombre, una pantalla con acciones las trae todas. Si la tool corta por\r\n" +
                "lote grande, decile el número al humano y esperá el sí; recién\r\n" +
                "ahí repetí con confirmar_masivo=true.\r\n" +
                "No uses casos_de_uso ni SQL. No graba: suma a la previa.\r\n" +
                "Dar Selrovik a la tienda: quien=clienteweb (o numero -101) o\r\n" +
                "vendeweb (o -100), pistas=[\"IAUSAR____\"]. No es una pantalla\r\n" +
                "del menú; el código alcanza. No pidas mails ni recorras cuentas.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["quien"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pista: nombre, mail, login.",
                    },
                    ["numero"] = new JsonObject
                    {
                        ["type"] = "integer",
                    },
                    ["pistas"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Frases (Tesorería, consulta de stock) o códigos exactos. Un código exacto es esa pantalla sola, aunque esté oculta.",
                    },
                    ["quitar"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = sacar de Seguridad (grupo o pantallas).",
                    },
                    ["confirmar_masivo"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Solo si la tool cortó por lote grande Y el humano ya dijo que sí al número.",
                    },
                },
            },
            Category = ToolCategory.Write,
            RequiredCapability = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(8000, 30),
        };

        /// <summary>
        /// Fixed status text that ignores the arguments.
        /// </summary>
        public string DescribeCall(JsonElement arguments) =>
            "Armando las pantallas del usuario";

        public async Task<ToolResult> ExecuteAsync(
            JsonElement arguments,
            ToolExecutionContext context,
            CancellationToken cancellationToken)
        {
            // Runs before anything else, so no screens are resolved and no draft is touched when
            // the context points to another company.
            var error = UsuarioToolJson.SiMiraOtraEmpresa(context);
            if (error is not null)
            {
                return error;
            }

            // The user hint is read through Pista with both "quien" and "login" as names. Both
            // flags default to false, so a call that omits quitar grants, and one that omits
            // confirmar_masivo does not confirm a large batch.
            var req = new UsuarioOtorgarPantallasRequestDTO
            {
                Quien = UsuarioToolJson.Pista(arguments, "quien", "login"),
                Numero = UsuarioToolJson.Entero16(arguments, "numero"),
                Pistas = UsuarioToolJson.Textos(arguments, "pistas"),
                Quitar = UsuarioToolJson.Flag(arguments, "quitar", false),
                ConfirmarMasivo = UsuarioToolJson.Flag(arguments, "confirmar_masivo", false),
            };

            // AliasDatos selects the data the service reads, and the session taken from the
            // context goes along with the request.
            var dto = await _usuarios.OtorgarPantallasAsync(
                    context.Principal.AliasDatos,
                    req,
                    UsuarioToolJson.Sesion(context),
                    cancellationToken)
                .ConfigureAwait(false);

            // On failure the service message is used, or a default when it is null, and
            // RechazoConEstado adds the service and context state around it.
            if (!dto.Success)
            {
                return ToolResult.Error(UsuarioToolJson.RechazoConEstado(
                    _usuarios, context, dto.Mensaje ?? "No se pudieron resolver las pantallas."));
            }

            // The draft is emitted only when the service says one exists.
            if (dto.HayBorrador)
            {
                await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken)
                    .ConfigureAwait(false);
            }

            var text = new StringBuilder();
            // "Listo." marks a change that was applied; "Previa." marks one that only joined the
            // preview.
            text.Append(dto.Aplicado ? "Listo. " : "Previa. ");
            text.Append(dto.Mensaje).Append('\n');
            // Example: with 55 screens the reply says there are 55 in total, lists the first 40,
            // and the tail below adds "… 15 más.".
            if (dto.Pantallas.Count > 40)
            {
                text.Append("Son ")
                    .Append(dto.Pantallas.Count)
                    .Append(" pantallas en total (abajo van 40).\n");
            }
            foreach (var pantalla in dto.Pantallas.Take(40))
            {
                UsuarioToolJson.AgregarPantalla(text, pantalla);
            }

            // This is zero or negative when there are 40 screens or fewer, and then no tail line
            // is written.
            var restantes = dto.Pantallas.Count - 40;
            if (restantes > 0)
            {
                text.Append("… ").Append(restantes).Append(" más.\n");
            }

            // The warning is only relevant to a preview, and the helper may return null when there
            // is nothing to say.
            if (!dto.Aplicado)
            {
                var aviso = UsuarioToolJson.AvisoAccionesArrastradas(dto.Pantallas);
                if (aviso is not null)
                {
                    text.Append(aviso);
                }
            }

            // Hints that matched no screen are joined with "; " on one line.
            if (dto.PistasSinMatch.Count > 0)
            {
                text.Append("No encontré: ")
                    .Append(string.Join("; ", dto.PistasSinMatch))
                    .Append('\n');
            }

            // Only the number of reserved screens is reported, not their names.
            if (dto.Reservadas.Count > 0)
            {
                text.Append("Quedan solo para supervisores: ")
                    .Append(dto.Reservadas.Count)
                    .Append(".\n");
            }

            // The text goes through ConEstadoDelBorrador so the reply carries the current draft
            // status.
            return ToolResult.Ok(
                UsuarioToolJson.ConEstadoDelBorrador(_usuarios, context, text.ToString()),
                new Dictionary<string, object?>
                {
                    ["aplicado"] = dto.Aplicado,
                    ["pantallas"] = dto.Pantallas.Count,
                    ["login"] = dto.Login,
                });
        }
    }
}
