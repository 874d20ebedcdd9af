/*
 * Runs LlamarSpecialistTool with two specialist tasks at once and checks that only the part whose
 * specialist called the writing tool gets the "Ya quedó grabado" closing. A fake model and a fake
 * tool share two TaskCompletionSources that force a fixed interleaving. Consultas starts first and
 * then waits. Cargas writes while consultas is still open. Consultas closes only after that write.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Tools;

namespace Sabio.Tests.RalbeTia;

/// <summary>
/// The result is split on the "## consultas" heading. The text before it belongs to cargas, the
/// first task in the arguments.
/// </summary>
public class LlamarSpecialistToolTests
{
    [Fact]
    public async Task En_partes_paralelas_solo_la_que_grabo_recibe_el_cierre_de_grabado()
    {
        // RunContinuationsAsynchronously keeps TrySetResult from running the waiting part inline
        // on the thread of the part that set it.
        var grabo = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var opciones = new RalbeTiaOptions();
        // Both ids are configured in the options and also registered below. The same options
        // object is served by Resolver.
        opciones.Specialists["cargas"] = new SpecialistOptions();
        opciones.Specialists["consultas"] = new SpecialistOptions();
        var registro = new SpecialistRegistry(Options.Create(opciones));
        foreach (var id in new[] { "cargas", "consultas" })
            registro.Register(new SpecialistDescriptor
            {
                Id = id, Nombre = id, Cuando = id, Instrucciones = id, ContratoDeCierre = "", RequiereAlcanceEmpresa = false,
            });
        // The same source is shared on purpose: Aplicar completes it, and the consultas part of
        // Modelo waits on it.
        var aplicar = new Aplicar(grabo);
        var servicios = new ServiceCollection()
            .AddSingleton<IModelClient>(new Modelo(grabo, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)))
            .AddSingleton(new AgentToolRegistry([aplicar]))
            .AddSingleton<IAgentOptionsResolver>(new Resolver(opciones))
            .AddSingleton<InvestigationEngine>()
            .AddSingleton<SpecialistRunner>()
            .BuildServiceProvider();
        var herramienta = new LlamarSpecialistTool(registro, servicios);
        // The toolset holds only aplicar_ficha, the tool the model asks for by name.
        var contexto = new ToolExecutionContext(
            new AgentPrincipal("demo", "usuario", "interno") { Alcance = AgentDataScope.Empresa },
            new AgentEventEmitter("sesion", "turno", []), new HashSet<string>())
        {
            Toolset = [aplicar],
            Registro = new TurnToolLog(),
        };
        var argumentos = JsonDocument.Parse("""
            {"tareas":[{"especialista":"cargas","encargo":"grabá la ficha"},{"especialista":"consultas","encargo":"contá las fichas"}]}
            """).RootElement;

        var resultado = await herramienta.ExecuteAsync(argumentos, contexto, CancellationToken.None);

        var partes = resultado.ModelContent!.Split("## consultas");
        Assert.Contains("Ya quedó grabado", partes[0]);
        Assert.DoesNotContain("Ya quedó grabado", partes[1]);
    }

    /// <summary>La escritura de la parte que graba; avisa cuando quedó hecha.</summary>
    private sealed class Aplicar(TaskCompletionSource grabo) : IAgentTool
    {
        public ToolDescriptor Descriptor { get; } = new()
        {
            Name = "aplicar_ficha", Description = "Graba la ficha.", ParametersSchema = new System.Text.Json.Nodes.JsonObject { ["type"] = "object" },
        };

        public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // TrySetResult does not throw if the tool runs again.
            grabo.TrySetResult();
            return Task.FromResult(ToolResult.Ok("Grabada la ficha 1."));
        }
    }

    /// <summary>El modelo: la parte de cargas pide grabar cuando la de consultas ya arrancó y después cierra; la de
    /// consultas cierra después de esa grabación.</summary>
    private sealed class Modelo(TaskCompletionSource grabo, TaskCompletionSource arranco) : IModelClient
    {
        public string ProviderName => "anthropic";

        public async IAsyncEnumerable<ModelStreamEvent> StreamAsync(ModelRequest request, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The part is told apart by its first message, which carries the task's encargo.
            var carga = request.Messages[0].PlainText().Contains("grabá la ficha");
            // A tool result anywhere in the history means the write already ran, and this is
            // cargas' follow-up request.
            var yaGrabo = request.Messages.Any(m => m.Blocks.OfType<ModelContentBlock.ToolResultBlock>().Any());
            // Cargas first waits for consultas to start. Consultas signals its start and then
            // blocks until the write is done, so both parts overlap the write.
            if (carga)
                await arranco.Task.WaitAsync(cancellationToken);
            else
            {
                arranco.TrySetResult();
                await grabo.Task.WaitAsync(cancellationToken);
            }
            // Cargas' first request gets a tool call with ToolUse. Its follow-up and every
            // consultas request end the turn with plain text.
            var mensaje = carga && !yaGrabo
                ? new ModelMessage(ModelRole.Assistant, [new ModelContentBlock.ToolUse("t1", "aplicar_ficha", JsonDocument.Parse("{}").RootElement)])
                : ModelMessage.AssistantText(carga ? "Quedó grabada la ficha 1." : "Hay 1 ficha.");
            yield return new ModelStreamEvent.MessageCompleted(mensaje,
                carga && !yaGrabo ? ModelStopReason.ToolUse : ModelStopReason.EndTurn, new ModelUsage(10, 10));
        }
    }

    /// <summary>
    /// Returns the same options that configured the registry.
    /// </summary>
    private sealed class Resolver(RalbeTiaOptions opciones) : IAgentOptionsResolver
    {
        public RalbeTiaOptions Current => opciones;
    }
}
