/*
 * Gives the agent a read-only listing of users. ExecuteAsync maps the JSON arguments, all of them
 * optional, into a UsuarioListarRequestDTO and passes it to IUsuariosIAService.ListarAsync with
 * the caller's data alias and root flag. It then turns the returned rows into plain text, two
 * lines per user. After the rows it adds notes about a shared mailbox, excluded accounts and the
 * need to ask before acting. The row counts are returned as metadata.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

public sealed class ListarUsuariosTool : IAgentTool
{
    public const string ToolName = "listar_usuarios";

    private readonly IUsuariosIAService _usuarios;

    public ListarUsuariosTool(IUsuariosIAService usuarios)
    {
        _usuarios = usuarios;

        // No property is required, so every filter may be omitted. The limits cap the text at
        // 12000 characters, about 240 per user at the default 50 rows, and the call at 90 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Para los encargos que empiezan con \"todos los que…\": los bloqueados,\r\n" +
                "los que comparten mail, los que no tienen clave, los sin grupo, los\r\n" +
                "que hace meses que no generan un comprobante. Devuelve la lista con\r\n" +
                "login, nombre, si puede entrar, grupos y —si pedís actividad— el\r\n" +
                "último comprobante que generó y cuántos lleva.\r\n" +
                "NO uses SQL para esto: HABILI está invertido en la base y la cuenta\r\n" +
                "de actividad sale de una vista cara. Acá ya está resuelto.\r\n" +
                "Solo lee. Para actuar sobre los que salgan, llamá a la tool que\r\n" +
                "corresponda (eliminar_usuario acepta varios de una).\r\n" +
                "Soporte Sabio y la tienda quedan afuera salvo que los pidas.",

            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["bloqueados"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = solo los que NO pueden entrar. false = solo los que sí. Omitilo para todos."
                    },
                    ["supervisores"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = solo supervisores. false = solo los que no lo son."
                    },
                    ["sin_clave"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = solo los que no tienen clave grabada."
                    },
                    ["duplicados"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = la misma persona en dos filas (mismo mail Y mismo nombre). Compartir el buzón de la empresa NO es estar duplicado."
                    },
                    ["sin_grupos"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = solo los que no están en ningún grupo."
                    },
                    ["sin_actividad_meses"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Solo los que no generaron ningún comprobante en esos meses. 6 = medio año."
                    },
                    ["incluir_soporte_y_tienda"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true solo si el encargo nombra a seldetia/enter/sabioai/selrovik o a Cliente Web."
                    },
                    ["tope"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Máximo de filas (por defecto 50)."
                    }
                }
            },

            Category = ToolCategory.Query,
            RequiredCapability = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 90)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        // Only the inactivity argument changes the progress label: a value from Entero16 selects
        // the inactive-users wording.
        var meses = UsuarioToolJson.Entero16(arguments, "sin_actividad_meses");
        return meses is null ? "Buscando usuarios por criterio" : "Buscando usuarios sin actividad";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Bloqueados and Supervisores go through Tri, so an omitted or null argument stays null
        // and means no filter. Tope falls back to 50 when Entero16 yields null, matching the
        // schema's stated default.
        var pedido = new UsuarioListarRequestDTO
        {
            Bloqueados = Tri(arguments, "bloqueados"),
            Supervisores = Tri(arguments, "supervisores"),
            SinClave = UsuarioToolJson.Flag(arguments, "sin_clave"),
            Duplicados = UsuarioToolJson.Flag(arguments, "duplicados"),
            SinGrupos = UsuarioToolJson.Flag(arguments, "sin_grupos"),
            SinActividadMeses = UsuarioToolJson.Entero16(arguments, "sin_actividad_meses"),
            IncluirSoporteYTienda = UsuarioToolJson.Flag(arguments, "incluir_soporte_y_tienda"),
            Tope = UsuarioToolJson.Entero16(arguments, "tope") ?? 50
        };

        // Scope comes from the principal's AliasDatos and EsRoot, not from anything the agent
        // sends.
        var resultado = await _usuarios
            .ListarAsync(context.Principal.AliasDatos, pedido, cancellationToken, context.Principal.EsRoot)
            .ConfigureAwait(false);

        if (!resultado.Success)
        {
            // A failed result becomes a tool error carrying the service's message, or a generic
            // one when that message is null.
            return ToolResult.Error(resultado.Mensaje ?? "No se pudo armar el listado.");
        }

        var sb = new System.Text.StringBuilder();
        // The service message heads the text even on success; a null message appends nothing, so
        // the output then opens with a blank line.
        sb.Append(resultado.Mensaje).Append('\n');

        if (resultado.ConActividad)
        {
            sb.Append("La actividad es el último comprobante que GENERÓ cada uno. ")
              .Append("No es la fecha de último login: eso el ERP no lo guarda.\n");
        }

        foreach (var f in resultado.Filas)
        {
            // The first line per user holds the login, the name in parentheses and the access
            // state, then optional supervisor and no-password tags.
            sb.Append("- ").Append(f.Login).Append(" (").Append(f.Nombre).Append(')');
            sb.Append(f.Bloqueado ? " — BLOQUEADO, no entra" : " — puede entrar");
            if (f.EsRoot) sb.Append(", supervisor");
            if (f.SinClave) sb.Append(", sin clave");
            sb.Append('\n');

            sb.Append("  mail ").Append(string.IsNullOrWhiteSpace(f.Email) ? "(sin mail)" : f.Email);
            // Three or more rows sharing the mail prints the count, e.g. "(buzón compartido por
            // 3)". Exactly 2 says it is shared with one other row. Lower values add nothing.
            if (f.CompartenElMail > 2)
                sb.Append(" (buzón compartido por ").Append(f.CompartenElMail).Append(')');
            else if (f.CompartenElMail == 2)
                sb.Append(" (lo comparte con otra fila)");

            if (f.Grupos.Count > 0)
                sb.Append(", grupos: ").Append(string.Join(", ", f.Grupos));

            // The `is > 0` pattern is false for zero, and for null if the count is nullable, so
            // both print the never-generated wording. A positive count prints the total and the
            // last date as dd/MM/yyyy.
            if (resultado.ConActividad)
                sb.Append(f.ComprobantesGenerados is > 0
                    ? $", {f.ComprobantesGenerados} comprobante(s), último {f.UltimoComprobante:dd/MM/yyyy}"
                    : ", nunca generó un comprobante");

            sb.Append('\n');
        }

        // At zero this warning is skipped; otherwise it keeps a company-wide mailbox from being
        // read as duplicate accounts.
        if (resultado.BuzonCompartido > 0)
        {
            sb.Append("\nEsta empresa usa un buzón compartido: ").Append(resultado.BuzonCompartido)
              .Append(" usuarios tienen el mismo mail. NO son duplicados ni cuentas de más; ")
              .Append("es el mail de la empresa. No los trates como repetidos.\n");
        }

        if (resultado.Excluidos.Count > 0)
        {
            sb.Append("\nQuedaron afuera por ser soporte o la tienda: ")
              .Append(string.Join(", ", resultado.Excluidos)).Append(".\n");
        }

        // The closing instruction is always appended, so the agent waits for the human before
        // acting even when a user shows zero comprobantes.
        sb.Append("\nEsto es un listado, no un cambio. Mostráselo al humano y esperá que diga ");
        sb.Append("sobre cuáles actuar: 0 comprobantes no quiere decir que la persona sobre.\n");

        // Filas against TotalSinTope exposes truncation: 50 rows with a total of 180 means the
        // tope cut 130 matches.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["filas"] = resultado.Filas.Count,
            ["total"] = resultado.TotalSinTope,
            ["con_actividad"] = resultado.ConActividad
        });
    }

    /// <summary>
    /// Three-state reader: a missing, null or undefined property gives null, and any other value
    /// goes to Flag. So "bloqueados": false filters for users who can log in instead of being
    /// ignored.
    /// </summary>
    private static bool? Tri(JsonElement arguments, string nombre)
        => arguments.TryGetProperty(nombre, out var valor)
           && valor.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
            ? UsuarioToolJson.Flag(arguments, nombre)
            : null;
}
