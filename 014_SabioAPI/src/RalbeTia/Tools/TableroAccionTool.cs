/*
 * Runs one lifecycle action on a dashboard, chosen by its code, as an agent tool. ExecuteAsync
 * first lets TablerosSelrovik.SinFuncion stop the call, then resolves the caller. "actualizar" is
 * handled at once. Every other action first loads the dashboard design to get its name and draft
 * state, then branches. Publishing, discarding, archiving and deleting must first pass
 * DemoDirecta.ExigirSi, and unarchiving does not. Publishing also checks the proposal store, posts
 * a card and builds a richer reply, and every outcome comes back as a ToolResult message.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Tableros;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// El ciclo de vida de un tablero: publicarlo, tirarlo, archivarlo, eliminarlo o pedir que se lea ya mismo.
    /// </summary>
    public sealed class TableroAccionTool : IAgentTool
    {
        public const string ToolName = "tablero_accion";

        /// <summary>
        /// Carries out every read and change; this class only decides which call to make and how to
        /// word the reply.
        /// </summary>
        private readonly ITablerosService _tableros;
        /// <summary>
        /// Used only to work out the caller through TablerosSelrovik.Quien.
        /// </summary>
        private readonly IHttpContextAccessor _http;
        private readonly ISistemaConfigService _sistema;
        /// <summary>
        /// Used twice in publishing: first to refuse if the dashboard was built in this same turn,
        /// then to post the card once publishing succeeds.
        /// </summary>
        private readonly RalbeTiaPropuestaStore _propuestas;
        /// <summary>
        /// Passed only to SinFuncion, which can stop the tool before any work.
        /// </summary>
        private readonly IConfiguration _configuracion;

        public TableroAccionTool(ITablerosService tableros, IHttpContextAccessor http, ISistemaConfigService sistema, RalbeTiaPropuestaStore propuestas, IConfiguration configuracion)
        {
            _tableros = tableros;
            _http = http;
            _sistema = sistema;
            _propuestas = propuestas;
            _configuracion = configuracion;
            // Built once per instance; the schema requires both codigo and accion and limits
            // accion to the six values that ExecuteAsync switches on.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description = "`publicar`: pasa el borrador a publicado, lo cuelga del menú (caso de uso TABLERO-nn) y lo lee por primera vez.\r\n" +
                    "Sólo con el sí del usuario en su mensaje (la tarjeta también tiene Publicar). `descartar`: tira el borrador (si\r\n" +
                    "nunca se publicó, el tablero se elimina). `archivar` / `desarchivar`: archivado no se actualiza ni se muestra, pero\r\n" +
                    "sigue en la lista y ocupa su código. `eliminar`: lo borra para siempre (definición, caso de uso del menú con sus\r\n" +
                    "permisos y datos leídos); no se deshace. `descartar`, `archivar` y `eliminar` piden el sí del usuario en su\r\n" +
                    "mensaje. `actualizar`: lee ya las consultas (nunca antes de 15 minutos de la última lectura). Quién lo ve se da en\r\n" +
                    "Gestión de usuarios › Seguridad, con el permiso del caso de uso.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "TABLERO-nn." },
                        ["accion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray { "publicar", "descartar", "archivar", "desarchivar", "eliminar", "actualizar" } }
                    },
                    ["required"] = new JsonArray { "codigo", "accion" }
                },
                Category = ToolCategory.Mutation,
                RequiredCapability = "agent.tableros",
                RequiereAlcanceEmpresa = true,
                Grupo = GruposDeTools.Tableros,
                Limits = new ToolLimits(6000, 60)
            };
        }

        /// <summary>
        /// Set only in the constructor, so every call sees the same name, schema and limits.
        /// </summary>
        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Maps accion to a progress label, and "actualizar", a missing value or any other value
        /// all get the reading label. Unlike ExecuteAsync, it does not trim or lowercase, so
        /// "Publicar" also gets the reading label.
        /// </summary>
        public string DescribeCall(JsonElement arguments)
        {
            return ToolArguments.GetString(arguments, "accion") switch
            {
                "publicar" => "Publicando el tablero",
                "descartar" => "Descartando el borrador",
                "archivar" => "Archivando el tablero",
                "desarchivar" => "Desarchivando el tablero",
                "eliminar" => "Eliminando el tablero",
                _ => "Pidiendo leer el tablero"
            };
        }

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // A non-null result ends the call before the caller is resolved or any service is
            // called.
            ToolResult sinFuncion = TablerosSelrovik.SinFuncion(_configuracion, context);
            if (sinFuncion != null) return sinFuncion;

            TableroQuien quien = TablerosSelrovik.Quien(context, _http, _sistema);
            // A missing code becomes an empty string and is still passed on, so the service
            // decides that it is not found.
            string codigo = ToolArguments.GetString(arguments, "codigo")?.Trim() ?? string.Empty;

            // Trimmed and lowercased, so " Archivar " matches "archivar"; a missing value stays
            // null and falls through to the default branch.
            string accion = ToolArguments.GetString(arguments, "accion")?.Trim().ToLowerInvariant();

            // Handled before the design is loaded, so this reply names the dashboard by its code,
            // not its name.
            if (accion == "actualizar")
            {
                TableroVistaDTO pedida = await _tableros.ActualizarAsync(quien, codigo, cancellationToken);

                return pedida.Success
                    ? ToolResult.Ok($"Se pidió leer {codigo}: los números nuevos le llegan solos a quien lo tenga abierto en unos minutos.")
                    : ToolResult.Error(pedida.Error?.Detail ?? "No se pudo pedir la lectura.");
            }

            // Se trae la definición para saber si es borrador y para nombrar al tablero en lo que
            // se le cuenta — el nombre no lo lleva la orden.
            TableroDisenoDTO de = await _tableros.DisenoAsync(quien, codigo, cancellationToken);

            // Either a failed lookup or a success with no dashboard ends here. This also catches
            // an unknown accion on a code that does not exist, so that case gets this error
            // instead of the list of actions.
            if (!de.Success || de.Tablero == null)
            {
                return ToolResult.Error(de.Error?.Detail ?? $"No hay un tablero {codigo}.");
            }

            string nombre = de.Tablero.Nombre;

            switch (accion)
            {
                case "publicar":
                    // Only an explicit false stops here, because a dashboard with no pending draft
                    // has nothing to publish.
                    if (de.EsBorrador == false)
                    {
                        return ToolResult.Ok($"«{nombre}» ya está publicado y no tiene cambios pendientes.");
                    }
                    // Se revisa antes de pedir el sí: si lo armó en este mismo mensaje, el usuario
                    // todavía no vio la tarjeta, y un «sí» leído sin verla no vale.
                    if (_propuestas.ArmadaEnEsteTurno(context.Principal.Alias, context.Principal.Usuario, "tablero", codigo, CorreccionDelTurno.TurnoParaAplicar(context)))
                    {
                        return ToolResult.Error($"No publiqué «{nombre}»: lo cambiaste en este mismo mensaje y el usuario todavía " +
                            $"no vio la tarjeta. Mostrásela y esperá el sí en su próximo mensaje. No lo vuelvas a intentar en este turno.");
                    }

                    // Y el sí: se publica desde una orden con pie propio (en la tarjeta) o desde que
                    // el usuario lo dijo en su mensaje.
                    ToolResult sinSiPublicar = DemoDirecta.ExigirSi(context, $"publicar el tablero «{nombre}»",
                        loPropuesto: [nombre]);

                    if (sinSiPublicar != null)
                    {
                        return sinSiPublicar;
                    }

                    // Reached only after both guards pass: the dashboard was not built this turn,
                    // and ExigirSi returned null.
                    TableroPublicadoDTO publicado = await _tableros.PublicarAsync(quien, codigo, cancellationToken);

                    if (publicado.Success == false)
                    {
                        return ToolResult.Error(publicado.Error?.Detail ?? "No se pudo publicar.");
                    }

                    // The card uses the design loaded before publishing plus the publish warnings.
                    // The data alias is passed only when the caller is looking at another
                    // company's data.
                    TableroPropuestaDTO tarjeta = TablerosSelrovik.Propuesta(de.Tablero, publicado.Avisos, true, context.Principal.ConsultaOtraEmpresa ? context.Principal.AliasDatos : null);
                    await TablerosSelrovik.TarjetaAsync(_propuestas, context, tarjeta, false, cancellationToken).ConfigureAwait(false);

                    // Menu and Inicio only count when they are true. For example, Menu true and
                    // Inicio true gives "Está en el menú y en el inicio".
                    StringBuilder listo = new StringBuilder(
                        $"## Tablero\n\nQuedó publicado **{nombre}** ({codigo}).\n" +
                        $"{(de.Tablero.Menu == true ? "Está en el menú" : "No va al menú")}{(de.Tablero.Inicio == true ? " y en el inicio" : string.Empty)}. La primera lectura ya arrancó: en unos minutos tiene números.\n");

                    // The button block is added only for the caller's own company. Double quotes
                    // in the name are escaped so the embedded JSON stays valid, for example Ventas
                    // "Q1" becomes Ventas \"Q1\".
                    if (context.Principal.ConsultaOtraEmpresa == false)
                    {
                        // Dónde quedó: a diferencia de un recibo, al tablero se entra desde su menú (o
                        // desde el inicio), así que le damos el botón además de decírselo.
                        listo.Append("\n```sabio-view\n{\"type\":\"screen\",\"title\":\"").Append(nombre.Replace("\"", "\\\"")).Append("\",\"useCase\":\"").Append(codigo).Append("\"}\n```\nIncluí este bloque tal cual: es el botón para abrirlo.\n");
                    }

                    // The note about who can see it is added only on a first publication, and
                    // PermisoDado picks which of the two sentences is used.
                    if (publicado.Nuevo == true)
                    {
                        listo.Append(publicado.PermisoDado == true
                            ? "Por ahora lo ve quien lo publicó (y los supervisores). "
                            : "Por ahora sólo lo ven los supervisores. ")
                            .Append("Para otros usuarios o grupos hay que darles el permiso en Gestión de usuarios › Seguridad.\n");
                    }

                    // Adds codigo and publicado=true to the text so callers can read the result
                    // without parsing the message.
                    return ToolResult.Ok(
                        listo.ToString(),
                        new Dictionary<string, object> { ["codigo"] = codigo, ["publicado"] = true });

                // Both actions share one confirmation, whose prompt uses the action word itself,
                // for example "archivar el tablero «X»".
                case "descartar":
                case "archivar":
                    ToolResult sinSi1 = DemoDirecta.ExigirSi(context, $"{accion} el tablero «{nombre}»", loPropuesto: [nombre]);

                    if (sinSi1 != null)
                    {
                        return sinSi1;
                    }

                    // The true argument archives; desarchivar uses the same method with false.
                    TableroGuardadoDTO resultado = accion == "descartar"
                        ? await _tableros.DescartarAsync(quien, codigo, cancellationToken)
                        : await _tableros.ArchivarAsync(quien, codigo, true, cancellationToken);

                    // For descartar, the reply depends on Publicado as it was before the discard.
                    // If it had been published, only the draft goes; if not, the whole dashboard
                    // was removed.
                    return resultado.Success ? ToolResult.Ok(accion == "descartar"
                        ? de.Publicado == true ? $"Se descartó el borrador de «{nombre}»: queda lo publicado." : $"Se eliminó «{nombre}» (nunca se había publicado)."
                        : $"«{nombre}» quedó archivado: no se actualiza ni se muestra. Se recupera con `desarchivar`.")
                        : ToolResult.Error(resultado.Error?.Detail ?? "No se pudo.");

                case "eliminar":
                    // Uses its own stronger wording in the prompt because the deletion cannot be
                    // undone.
                    ToolResult sinSi2 = DemoDirecta.ExigirSi(context, $"eliminar para siempre el tablero «{nombre}»", loPropuesto: [nombre]);

                    if (sinSi2 != null)
                    {
                        return sinSi2;
                    }

                    TableroGuardadoDTO eliminado = await _tableros.EliminarAsync(quien, codigo, cancellationToken);

                    if (eliminado.Success == false)
                    {
                        return ToolResult.Error(eliminado.Error?.Detail ?? "No se pudo eliminar.");
                    }

                    string dicho = $"Se eliminó «{nombre}» ({codigo}): ya no está en la lista ni en el menú, y sus permisos se fueron con él.";

                    // Any service warnings are joined with spaces after the main sentence, so
                    // nothing the service flagged is lost.
                    if (eliminado.Avisos.Count > 0)
                    {
                        dicho += " " + string.Join(" ", eliminado.Avisos.Select(a => a.Texto));
                    }

                    return ToolResult.Ok(dicho, new Dictionary<string, object> { ["codigo"] = codigo, ["eliminado"] = true });

                case "desarchivar":
                    // The only change here without a confirmation step: it restores an archived
                    // dashboard by passing false.
                    TableroGuardadoDTO des = await _tableros.ArchivarAsync(quien, codigo, false, cancellationToken);

                    return des.Success ? ToolResult.Ok($"«{nombre}» volvió: se actualiza y se muestra de nuevo.")
                        : ToolResult.Error(des.Error?.Detail ?? "No se pudo.");

                default:
                    // Reached for a missing or unknown accion, but only after the design lookup
                    // has succeeded.
                    return ToolResult.Error("`accion`: publicar, descartar, archivar, desarchivar, eliminar o actualizar.");
            }
        }
    }
}
