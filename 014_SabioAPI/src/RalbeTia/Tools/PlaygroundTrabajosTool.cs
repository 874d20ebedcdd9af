/*
 * Reports on or cancels the playground's background jobs for the assistant. With a non-empty
 * cancelar argument, ExecuteAsync asks PlaygroundTrabajos to cancel that id for the current user
 * and returns success or an error. Otherwise it lists up to 12 jobs from IPlaygroundService with
 * their state, step and times. EsSondeo marks only the listing call as a poll, and the listing
 * result carries a Huella string built from those same jobs' ids and state classes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Lo que el asistente mira mientras espera: el estado de los trabajos en segundo plano del
    /// Playground —plantillas desde un cliente, estructura, datos, relevamiento—, con el paso en
    /// curso y el error de los que fallaron. No lo espera: para eso está playground_esperar.
    /// Con un id, cancela ese trabajo.
    /// </summary>
    public sealed class PlaygroundTrabajosTool : IAgentTool
    {

        public const string ToolName = "playground_trabajos";

        private readonly IPlaygroundService _playground;
        private readonly PlaygroundTrabajos _trabajos;
        private readonly IConfiguration _configuracion;

        public PlaygroundTrabajosTool(IPlaygroundService playground, PlaygroundTrabajos trabajos, IConfiguration configuracion)
        {
            _playground = playground;
            _trabajos = trabajos;
            _configuracion = configuracion;
        }

        /// <summary>
        /// Read-only category with a 5,000-character, 10-second limit; no property is required, so
        /// an empty object simply lists the jobs.
        /// </summary>
        public ToolDescriptor Descriptor { get; } = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Los trabajos en segundo plano del Playground (plantillas desde un cliente, estructura, datos,\r\n" +
                          "relevamiento): los que corren o esperan, con su paso y su id, y los últimos que terminaron, con el\r\n" +
                          "resultado o el error. Úsala cuando pregunten \"¿cómo va?\". Para esperar a que termine uno, no la\r\n" +
                          "llames en un loop: playground_esperar.\r\n" +
                          "`cancelar` con el id: cancela ese trabajo, sólo si el usuario lo pidió (\"cancelalo\", \"pará la demo\").\r\n" +
                          "El que espera en cola no arranca; el que corre se corta al terminar el paso en curso y lo hecho queda.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["cancelar"] = new JsonObject { ["type"] = "string", ["description"] = "Id del trabajo a cancelar (sólo si el usuario lo pidió)." }
                }
            },
            Category = ToolCategory.Lectura,
            RequiredCapability = "agent.playground",
            RequiereAlcanceEmpresa = true,
            Sondeo = true,
            Limits = new ToolLimits(MaxResultChars: 5_000, TimeoutSeconds: 10)
        };

        public string DescribeCall(JsonElement arguments) =>
            string.IsNullOrEmpty(ToolArguments.GetString(arguments, "cancelar"))
                ? "Mirando los trabajos del Playground"
                : "Cancelando el trabajo";

        /// <summary>
        /// Uses the same test as DescribeCall: a call without cancelar counts as a poll, and a
        /// cancel request does not.
        /// </summary>
        public bool EsSondeo(JsonElement arguments) => string.IsNullOrEmpty(ToolArguments.GetString(arguments, "cancelar"));

        public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            ToolResult? acceso = PlaygroundToolBase.SinAcceso(_configuracion, context);
            if (acceso is not null) return Task.FromResult(acceso);

            string? cancelar = ToolArguments.GetString(arguments, "cancelar");
            // A whitespace-only id is not empty, so it takes the cancel path and is trimmed to an
            // empty id before Cancelar is called.
            if (!string.IsNullOrEmpty(cancelar))
            {
                // Cancelar returning false, for an unknown or finished job, becomes an error that
                // points back to the plain listing; the message echoes the id untrimmed.
                return Task.FromResult(_trabajos.Cancelar(cancelar.Trim(), context.Principal.Usuario)
                    ? ToolResult.Ok($"Pedí cancelar el trabajo `{cancelar}`: si estaba en cola no arranca; si corría, se corta al terminar el paso en curso. Lo que ya hizo queda hecho.")
                    : ToolResult.Error($"El trabajo `{cancelar}` no existe o ya terminó. Mirá los que hay sin `cancelar`."));
            }

            List<PlaygroundTrabajoDTO> trabajos = _playground.Trabajos().Trabajos;
            if (trabajos.Count == 0)
                return Task.FromResult(ToolResult.Ok("No hay trabajos desde que arrancó el servidor."));

            var sb = new StringBuilder();
            // Only the first 12 jobs, in the order the service returns them, are shown and
            // fingerprinted.
            List<PlaygroundTrabajoDTO> todos = trabajos.Take(12).ToList();
            foreach (PlaygroundTrabajoDTO trabajo in todos)
            {
                // Arm order decides the state. Corriendo false means finished, then EnCola false
                // means running, and anything else is queued, so a job with both true reads as en
                // cola. A running job at 40 percent shows "corriendo (paso, 40 %)", and with no
                // percentage the suffix is dropped.
                string estado = trabajo switch
                {
                    { Corriendo: false } => trabajo.Exito ? $"terminó a las {trabajo.Fin:HH:mm}: {trabajo.Paso}" : $"falló a las {trabajo.Fin:HH:mm}: {trabajo.Error}",
                    { EnCola: false } => $"corriendo ({trabajo.Paso}{(trabajo.Porcentaje is int p ? $", {p} %" : "")})",
                    _ => "en cola"
                };
                // Times print as HH:mm with no date, and the demo part appears only when Alias is
                // set.
                sb.Append($"- {trabajo.Titulo} (trabajo `{trabajo.Id}`{(trabajo.Alias is not null ? ", demo " + trabajo.Alias : "")}), " +
                          $"pedido por {trabajo.Creador} a las {trabajo.Pedido:HH:mm} — {estado}\n");
            }

            // Each job maps to id:state, where state is cola, corre, ok or falla, giving for
            // example a1:corre|b2:ok. Step and percentage are not included, so the string changes
            // only when a listed job's id, position or state class changes.
            string huella = string.Join('|', todos.Select(t => t.Id + ":" + (t.Corriendo ? (t.EnCola ? "cola" : "corre") : (t.Exito ? "ok" : "falla"))));
            return Task.FromResult(new ToolResult { ModelContent = sb.ToString(), Huella = huella });
        }
    }
}
