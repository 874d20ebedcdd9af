/*
 * Lets the agent put one general-parameter change card into the session draft, without writing to
 * the database. The constructor builds a fixed descriptor with a flat schema in which each slot is
 * its own property. `ExecuteAsync` first rejects work against another company, then rejects
 * unparseable dates. It then maps the arguments into a `ParametroPedidoDTO` and hands it to the
 * configuration service. On success it emits the draft. The reply is the service message plus the
 * draft state, with `ok` and a row count as data.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Pone una tarjeta de <b>parámetro general</b> en el borrador de la sesión. No toca la base.
///
/// <para><b>Schema PLANO con los casilleros SUELTOS, a propósito</b>: cada casillero es
/// una propiedad propia del pedido, al lado de <c>codigo</c>.</para>
///
/// <para><b>Un casillero de TEXTO no se vacía desde acá, a propósito</b>: si la
/// proposición los saltea, se conserva lo que ya tenía.</para>
/// </summary>
public sealed class ProponerParametroTool : IAgentTool
{
    public const string ToolName = "proponer_parametro";

    /// <summary>
    /// Builds the proposal from the request; its result decides whether the draft is emitted.
    /// </summary>
    private readonly IConfiguracionIAService _configuracion;
    /// <summary>
    /// Emits the draft and adds its state to the reply message.
    /// </summary>
    private readonly ConfiguracionIAService _draft;
    /// <summary>
    /// Only used for the check against looking at another company.
    /// </summary>
    private readonly IConfiguracionEmpresasService _empresas;

    public ProponerParametroTool(
        IConfiguracionIAService configuracion,
        ConfiguracionIAService draft,
        IConfiguracionEmpresasService empresas)
    {
        _configuracion = configuracion;
        _draft = draft;
        _empresas = empresas;

        // Built once per instance; only `codigo` and `para_que` are required, so any slot left out
        // reaches the service as null. The limits cap the reply at 8000 characters and the run at
        // 60 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Deja en el borrador un cambio de parámetro general. NO escribe en la base: arma la
                tarjeta para que el humano la apruebe.

                Antes de llamarla, radiografia_parametro del código: los casilleros que no mandes
                quedan como están, así que hay que saber qué hay.

                Mandá SÓLO los casilleros que cambian. Qué significa cada uno es propio de cada
                parámetro: confirmalo en Agente/ParametrosCatalogo.md o en el código antes de
                elegir dónde escribir.

                accion=alta crea la fila. Ojo: para varios parámetros, que la fila exista ya prende
                la función, aunque los casilleros queden vacíos. accion=baja la borra, que no es lo
                mismo que ponerla en cero.

                Un casillero de texto no se vacía desde acá: mandarlo vacío lo rechaza. Si el usuario
                quiere que deje de valer, la alternativa es la baja de la fila: preguntale con elegir
                (borrar la fila o dejarlo como está) y avisá que para varios parámetros borrar la
                fila apaga la función. Si lo que mandás ya es lo que hay, también lo rechaza: no
                cambia nada.

                `para_que` es obligatorio: para qué lo pide el encargo, en palabras del usuario. La
                tarjeta lo muestra al lado de lo que el parámetro hace en el producto. Si no es lo
                mismo (te piden una clave para pasarse de la cantidad de una orden y el parámetro
                es la clave del límite de crédito), NO lo propongas: no existe un parámetro para
                eso y va al plan como algo que no se hace.
                """,
            ParametersSchema = new()
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["codigo"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Código del parámetro (máximo 10 caracteres).",
                    },
                    ["accion"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new System.Text.Json.Nodes.JsonArray("alta", "editar", "baja"),
                        ["description"] = "Qué hacer. Por defecto editar.",
                    },
                    ["descri"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Etiqueta (40). En una edición, vacío conserva la que está.",
                    },
                    ["boole1"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean", ["description"] = "Primer interruptor." },
                    ["boole2"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean", ["description"] = "Segundo interruptor." },
                    ["numer1"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "number", ["description"] = "Primer casillero numérico." },
                    ["numer2"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "number", ["description"] = "Segundo casillero numérico." },
                    ["texto1"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Primer texto corto (500). No se manda vacío: para que deje de valer, accion=baja." },
                    ["texto2"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Segundo texto corto (500)." },
                    ["memo1"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Primer texto largo." },
                    ["memo2"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Segundo texto largo." },
                    ["fecha1"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Primera fecha, formato aaaa-mm-dd." },
                    ["fecha2"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Segunda fecha, formato aaaa-mm-dd." },
                    ["para_que"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Para qué lo pide el encargo, en palabras del usuario.",
                    },
                },
                ["required"] = new System.Text.Json.Nodes.JsonArray("codigo", "para_que"),
            },
            Category = ToolCategory.Agentic,
            RequiredCapability = "agent.configuracion",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 60),
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Gives a label for the call without running it: {"codigo":"TIPR"} gives "Armando el cambio de
    /// TIPR", and a missing or non-string code gives the generic label.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        if (!arguments.TryGetProperty("codigo", out var codigo) || codigo.ValueKind != JsonValueKind.String)
        {
            return "Armando un cambio de parámetro";
        }

        return $"Armando el cambio de {codigo.GetString()}";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When the context points at another company, the helper's result is returned as is and
        // nothing is built or proposed.
        var cruce = ConfiguracionToolJson.SiMiraOtraEmpresa(context, _empresas);
        if (cruce is not null)
        {
            return cruce;
        }

        // Fecha mal escrita: se avisa, no se traga.
        foreach (var nombre in new[] { "fecha1", "fecha2" })
        {
            var crudo = Texto(arguments, nombre);
            // An absent or blank date is skipped here and reaches the request as null, the same as
            // leaving it out.
            if (string.IsNullOrWhiteSpace(crudo))
            {
                continue;
            }

            // Without this check a bad date would also come back as null and be silently dropped;
            // instead the agent gets a message with `ok` false and zero rows.
            if (Fecha(arguments, nombre) is null)
            {
                return ToolResult.Ok(
                    $"No entiendo la fecha de {nombre} («{crudo}»): mandala como aaaa-mm-dd. No armé nada.",
                    new() { ["ok"] = false, ["renglones"] = 0 });
            }
        }

        // Fields of the wrong JSON type become null, the same as absent ones: "boole1":"true"
        // gives a null `Boole1`. The code defaults to an empty string and the action to "editar";
        // neither is checked against the allowed values here.
        var pedido = new ParametroPedidoDTO
        {
            Codigo = Texto(arguments, "codigo") ?? string.Empty,
            Accion = Texto(arguments, "accion") ?? "editar",
            Descri = Texto(arguments, "descri"),
            ParaQue = Texto(arguments, "para_que"),
            Valores = new ParametroGeneralDTO
            {
                Boole1 = Bandera(arguments, "boole1"),
                Boole2 = Bandera(arguments, "boole2"),
                Numer1 = Numero(arguments, "numer1"),
                Numer2 = Numero(arguments, "numer2"),
                Texto1 = Texto(arguments, "texto1"),
                Texto2 = Texto(arguments, "texto2"),
                Memo1 = Texto(arguments, "memo1"),
                Memo2 = Texto(arguments, "memo2"),
                Fecha1 = Fecha(arguments, "fecha1"),
                Fecha2 = Fecha(arguments, "fecha2"),
            },
        };

        // The data alias comes from the calling principal and the session from the context, which
        // ties the card to this session's draft.
        var resultado = await _configuracion.ProponerParametroAsync(
            context.Principal.AliasDatos, pedido, ConfiguracionToolJson.Sesion(context), cancellationToken)
            .ConfigureAwait(false);

        // The draft is only emitted for an accepted proposal, with `reemplazar` false; a rejected
        // one leaves it untouched.
        if (resultado.Ok)
        {
            await ConfiguracionToolJson.EmitirDraftAsync(
                _draft, context, cancellationToken, reemplazar: false).ConfigureAwait(false);
        }

        // Runs whatever the outcome, so a rejection message also carries the current draft state.
        var mensaje = ConfiguracionToolJson.ConEstadoDelBorrador(_draft, context, resultado.Mensaje);

        // The tool call itself always succeeds; failure is reported through `ok`, and `renglones`
        // is 0 when there is no preview.
        return ToolResult.Ok(mensaje, new()
        {
            ["ok"] = resultado.Ok,
            ["renglones"] = resultado.Previa?.Items.Count ?? 0,
        });
    }

    /// <summary>
    /// Only JSON strings count: a number gives null, while an empty string comes back as "" and not
    /// null, so an explicitly empty field stays apart from an omitted one.
    /// </summary>
    private static string? Texto(JsonElement args, string nombre)
        => args.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Only JSON true or false are read; "true" as a string or 1 give null.
    /// </summary>
    private static bool? Bandera(JsonElement args, string nombre)
        => args.TryGetProperty(nombre, out var v) &&
           v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// Numbers that do not fit a decimal, such as 1e30, make `TryGetDecimal` fail and are treated
    /// as absent.
    /// </summary>
    private static decimal? Numero(JsonElement args, string nombre)
        => args.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.Number &&
           v.TryGetDecimal(out var n)
            ? n
            : null;

    // Cultura invariante a propósito: la misma fecha se lee igual sin importar la cultura
    // del proceso.
    private static readonly string[] FormatosFecha =
        ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy", "d/M/yyyy"];

    /// <summary>
    /// The trimmed string must match one of `FormatosFecha` exactly. Slash forms are read day
    /// first, and the forms with a time keep that time. `DateTimeStyles.None` leaves the kind
    /// unspecified.
    /// </summary>
    private static DateTime? Fecha(JsonElement args, string nombre)
        => args.TryGetProperty(nombre, out var v) &&
           v.ValueKind == JsonValueKind.String &&
           DateTime.TryParseExact((v.GetString() ?? string.Empty).Trim(), FormatosFecha,
               CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
}
