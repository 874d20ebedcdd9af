/*
 * Queues, for a demo named by alias, the job that applies its recorded survey to the demo
 * database, and returns without waiting for the job. ExecuteAsync first lets
 * PlaygroundToolBase.SinAcceso refuse the call and then resolves the alias. It asks the playground
 * service to start the job for the calling user and turns the service response into a tool result
 * with PlaygroundTrabajoTexto.Encolado. PlaygroundDespertar.Registrar then ties the job to the
 * chat session so a wake-up can follow when the job ends.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

public sealed class PlaygroundAplicarRelevamientoTool : IAgentTool
{
    public const string ToolName = "playground_aplicar_relevamiento";

    private readonly IPlaygroundService        _playground;
    private readonly IConfiguration            _configuracion;
    private readonly IHttpContextAccessor      _http;
    private readonly PlaygroundDespertar       _despertar;

    public PlaygroundAplicarRelevamientoTool(
        IPlaygroundService playground,
        IConfiguration configuracion,
        IHttpContextAccessor http,
        PlaygroundDespertar despertar)
    {
        _playground    = playground;
        _configuracion = configuracion;
        _http          = http;
        _despertar     = despertar;

        // The descriptor is built once per instance, and its schema makes alias the single,
        // required argument.
        Descriptor = new ToolDescriptor
        {
            Name          = ToolName,
            Description   = "Lleva a la base de la demo lo que ya se grabó del relevamiento: la condición frente al IVA, los\r\ncircuitos de venta con los pasos que se relevaron (cotización, pedido, remito y factura, en el\r\norden que sea) y quién mueve el stock, los circuitos de compra (con los comprobantes que la\r\nbase ya tiene), números de serie y lotes, el límite de crédito en el pedido, el precio final con\r\nIVA, las percepciones de la factura, sucursales, depósitos, monedas, cajas, listas de precios,\r\nla tienda (prendida, cómo ve el stock y qué genera) y un usuario demo por perfil (clave\r\nDemo.2026). Corre en segundo plano y se puede repetir (no duplica). Lo que no se aplica solo\r\n(retenciones, puntos de venta, bancos, comisiones, un circuito paralelo…) o quedó a medias vuelve como pendiente, con\r\nlo que falta: eso se sigue con Selrovik eligiendo la empresa demo en el selector. Llamala cuando el\r\nusuario diga \"aplicalo\", \"dejá la base como relevamos\" o al terminar el relevamiento si lo pide.",
            ParametersSchema = new JsonObject
            {
                ["type"]       = "object",
                ["properties"] = new JsonObject
                {
                    ["alias"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo." }
                },
                ["required"] = new JsonArray("alias")
            },
            Category           = ToolCategory.Integration,
            RequiredCapability = "agent.playground",
            RequiereAlcanceEmpresa = true,
            Limits             = new ToolLimits(2000, 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
        => $"Aplicando el relevamiento a {ToolArguments.GetString(arguments, "alias")}";

    public Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // SinAcceso returns a ready-made result when the call must be refused and null otherwise,
        // and returning it here means no job is queued.
        var fuera = PlaygroundToolBase.SinAcceso(_configuracion, context);
        if (fuera != null)
        {
            return Task.FromResult(fuera);
        }

        // AliasDe reports failure through fuera2, not through the alias value, so the out result
        // has to be checked before alias is used.
        var alias  = PlaygroundToolBase.AliasDe(_playground, arguments, "alias", out var fuera2);
        if (fuera2 != null)
        {
            return Task.FromResult(fuera2);
        }

        // Numero reads the UserId claim of the current HTTP request and yields 0 when the claim is
        // absent or not numeric, so a missing claim still queues the job, under id 0.
        var corrida = _playground.AplicarRelevamiento(alias, context.Principal.Usuario, PlaygroundTrabajoTexto.Numero(_http));
        // Encolado sets the "trabajo" fact to the job id on success, and Registrar reads that fact
        // to bind the job to this session. Registrar returns error results unchanged, so a failed
        // start schedules nothing.
        return Task.FromResult(_despertar.Registrar(context, PlaygroundTrabajoTexto.Encolado(corrida)));
    }
}
