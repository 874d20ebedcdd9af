/*
 * Edits a spreadsheet that belongs to the current chat and publishes the result as a new version
 * of that same file. The constructor builds the descriptor the agent reads. ExecuteAsync checks
 * the name, finds the file in the shared ArchivosDeLaCharla store and checks its extension. It
 * then hands the bytes, the optional sheet and the raw `cambios` element to
 * PlanillaEdicion.Aplicar, publishes what comes back, and replies with a sabio-view block plus a
 * metadata dictionary. Each validation or apply failure returns ToolResult.Error before Publicar
 * runs, and Hay adds the list of known files to the lookup errors.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Cambia una planilla de la charla sin rehacerla: la que se armó con `generar_archivo` o la que adjuntó el usuario.
/// La herramienta lee la hoja, aplica la lista de cambios en orden y la publica como versión nueva del mismo archivo.
/// </summary>
public sealed class EditarPlanillaTool : IAgentTool
{
    public const string ToolName = "editar_planilla";

    // Tope de caracteres de la muestra que va en la respuesta.
    private const int MaxMuestra = 3000;

    /// <summary>
    /// Used only to format the row count with "N0", so 12345 rows show as "12.345" under the es-AR
    /// group separator.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// The chat's file store, keyed by alias, user and session; lookup, listing and publishing all
    /// go through it.
    /// </summary>
    private readonly ArchivosDeLaCharla _charla;

    public EditarPlanillaTool(ArchivosDeLaCharla charla)
    {
        _charla = charla;
        // The Description text is the only guide the model gets for the `cambios` syntax, so it
        // must match the ops that PlanillaEdicion accepts. The schema requires only `archivo` and
        // `cambios`.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Cambia una planilla de esta charla sin rehacerla: la que armaste con `generar_archivo` o la que adjuntó el\r\n" +
                "usuario (Excel .xlsx/.xlsm o CSV). Queda como versión nueva del MISMO archivo: su tarjeta y la planilla que el\r\n" +
                "usuario tiene abierta en pantalla lo siguen y la ve cambiar. Nunca armes otro archivo para un cambio, ni le\r\n" +
                "pidas que lo baje, lo edite o lo suba de nuevo. Los encabezados son los nombres de las columnas (o su letra);\r\n" +
                "si no los sabés, `leer_adjunto` con el archivo. `cambios` se aplican en orden y, si uno falla, no queda ninguno:\r\n" +
                "- {\"op\":\"quitar_columnas\",\"columnas\":[\"Formulario\"]} · {\"op\":\"dejar_columnas\",\"columnas\":[…]} (sólo ésas, en ese\r\n" +
                "  orden: también sirve para reordenar) · {\"op\":\"renombrar_columna\",\"columna\":\"X\",\"nombre\":\"Y\"}\r\n" +
                "- {\"op\":\"agregar_columna\",\"nombre\":\"Total\",\"despues_de\":\"Precio\"} con qué llenarla: \"valor\" (igual en todas),\r\n" +
                "  \"formula\" de Excel en inglés con {Nombre de columna} para la celda de esa fila (\"={Precio}*{Cantidad}\"),\r\n" +
                "  \"valores\" (uno por fila, en orden) o \"segun\":{\"columna\":\"Rubro\",\"valores\":{\"A\":\"Alto\",\"B\":\"Bajo\"},\"resto\":\"—\"}.\r\n" +
                "  Sin nada queda vacía. Si los datos salen de la base, mejor `generar_archivo` con `reemplaza`.\r\n" +
                "- {\"op\":\"filtrar\",\"columna\":\"Módulo\",\"valor\":\"Contabilidad\"} deja sólo las filas que cumplen;\r\n" +
                "  {\"op\":\"quitar_filas\",…} saca las que cumplen (o \"filas\":[3,7], contando desde 1 debajo de los encabezados).\r\n" +
                "  \"condicion\": igual (default), distinto, contiene, no_contiene, empieza, termina, mayor, mayor_igual, menor,\r\n" +
                "  menor_igual, en / no_en (con \"valor\" lista), vacio, no_vacio. No distingue mayúsculas ni tildes.\r\n" +
                "- {\"op\":\"ordenar\",\"columna\":\"Saldo\",\"descendente\":true}\r\n" +
                "- {\"op\":\"cambiar\",\"columna\":\"Estado\",\"valor\":\"Revisado\",\"donde\":{\"columna\":\"Saldo\",\"condicion\":\"mayor\",\"valor\":0}}\r\n" +
                "  (sin \"donde\" ni \"filas\", todas; admite \"formula\", \"valores\" y \"segun\" como agregar_columna)\r\n" +
                "- {\"op\":\"reemplazar_texto\",\"buscar\":\"S.A.\",\"por\":\"SA\",\"columna\":\"Cliente\"} · {\"op\":\"agregar_filas\",\"filas\":[{\"Código\":\"A1\",\"Precio\":10}]}\r\n" +
                "Fechas como \"AAAA-MM-DD\"; números como números. Devuelve el bloque `sabio-view` del archivo: copialo tal cual.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["archivo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Nombre de la planilla de esta charla (la que armaste o la que adjuntó el usuario).",
                    },
                    ["hoja"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Hoja a cambiar, si el libro tiene varias. Default: la primera con datos.",
                    },
                    ["cambios"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "object" },
                        ["description"] = "Cambios a aplicar, en orden: cada uno un objeto con su `op`.",
                    }
                },
                ["required"] = new JsonArray("archivo", "cambios")
            },
            Grupo = GruposDeTools.Archivos,
            Category = ToolCategory.ReadOnly,
            Limits = new ToolLimits(8000, 120)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// When `archivo` is missing, the interpolation leaves a trailing space, and TrimEnd removes
    /// it.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => $"Cambiando la planilla {ToolArguments.GetString(arguments, "archivo")}".TrimEnd();

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The alias, user and session triple identifies this chat's files. The same triple is
        // passed to Buscar, Publicar and Hay, so all three see the same set.
        var alias = context.Principal.Alias;
        var usuario = context.Principal.Usuario;
        var sesion = context.Emitter.SessionId;
        var nombre = ToolArguments.GetString(arguments, "archivo");
        // A blank or whitespace-only name is rejected before any lookup, and the error still lists
        // the files the chat has.
        if (string.IsNullOrWhiteSpace(nombre))
            return Task.FromResult(ToolResult.Error(
                "Falta `archivo`: el nombre de la planilla a cambiar." + Hay(alias, usuario, sesion)));

        // A null result means no file of this chat matches. The message asks the model to have the
        // user attach it rather than guess.
        var archivo = _charla.Buscar(alias, usuario, sesion, nombre);
        if (archivo == null)
            return Task.FromResult(ToolResult.Error(
                $"No encontré «{nombre.Trim()}» entre los archivos de esta charla." +
                Hay(alias, usuario, sesion) + " Si el usuario habla de una planilla que no está acá, pedile que la adjunte."));
        // The check uses only the stored file name, not the content.
        if (!PlanillaVista.EsPlanilla(archivo.Nombre))
            return Task.FromResult(ToolResult.Error(
                $"«{archivo.Nombre}» no es una planilla que pueda cambiar (Excel .xlsx/.xlsm o CSV)."));

        // Only the presence of `cambios` is checked here. Its shape and each `op` are validated
        // inside PlanillaEdicion.Aplicar.
        if (!arguments.TryGetProperty("cambios", out var cambios))
            return Task.FromResult(ToolResult.Error(
                "Falta `cambios`: la lista de cambios a aplicar, cada uno con su `op`."));

        // Aplicar gets the original bytes and name plus the sheet name, which may be null. It
        // returns either a result or null with a reason.
        var (resultado, motivo) = PlanillaEdicion.Aplicar(archivo.Datos, archivo.Nombre,
            ToolArguments.GetString(arguments, "hoja"), cambios);
        // If Aplicar gives no reason, a generic message is used.
        if (resultado == null)
            return Task.FromResult(ToolResult.Error(motivo ?? "No pude aplicar los cambios."));

        // The list of applied changes, joined with "; ", serves as both the note stored with the
        // new version and the first sentence of the reply.
        var hechos = string.Join("; ", resultado.Hechos);
        // Passing the original `archivo` ties the new bytes to the same file. Publicar returns the
        // id used in the sabio-view block and the record whose Nombre and Version fill the reply.
        var (pvid, nueva) = _charla.Publicar(alias, usuario, sesion, archivo, resultado.Datos, hechos);

        // El bloque `sabio-view` que hace el link y engancha la planilla abierta: va textual en la respuesta.
        var bloque = JsonSerializer.Serialize(new
        {
            type = "file",
            archivo = nueva.Nombre,
            detalle = $"{resultado.Filas.ToString("N0", Ar)} filas · {resultado.Columnas.Count} columnas · versión {nueva.Version}",
            id = pvid,
        });
        // The cut is by UTF-16 characters through the range operator.
        var muestra = resultado.Muestra.Length > MaxMuestra
            ? resultado.Muestra[..MaxMuestra] + "…"
            : resultado.Muestra;
        // The second argument holds structured data (name, id, version, rows) alongside the text
        // the model reads.
        return Task.FromResult(ToolResult.Ok(
            $"Listo: {hechos}. «{nueva.Nombre}» quedó en su versión {nueva.Version}, con {resultado.Filas} filas " +
            $"(hoja «{resultado.Hoja}»). Es el mismo archivo: su tarjeta y la planilla abierta en pantalla ya muestran esta " +
            $"versión. Contá en una línea qué cambió y copiá este bloque tal cual (es su link):\n```sabio-view\n" +
            $"{bloque}\n```\nAsí quedó. {muestra}",
            new Dictionary<string, object?>
            {
                ["archivo"] = nueva.Nombre,
                ["archivoId"] = pvid,
                ["version"] = nueva.Version,
                ["filas"] = resultado.Filas,
            }));
    }

    /// <summary>
    /// Builds the hint that is appended to lookup errors. A null or empty list gives only the
    /// pointer to `leer_adjunto`. With two built files it gives " Armaste: «a.xlsx»; «b.csv». Los
    /// que adjuntó…".
    /// </summary>
    private string Hay(string? alias, string? usuario, string? sesion)
    {
        var armados = _charla.Armados(alias, usuario, sesion);
        if (armados is not { Count: > 0 }) return " Los que adjuntó el usuario: `leer_adjunto` sin archivo.";
        return " Armaste: " + string.Join("; ", armados.Select(a => $"«{a}»")) +
               ". Los que adjuntó el usuario: `leer_adjunto` sin archivo.";
    }
}
