/*
 * Checks that DocsRedactor sends the marked text and the instruction to the model and returns only
 * the model's reply. Modelo stands in for the model client: it records the request and streams a
 * single completed message with a fixed reply. Opciones returns fixed options, and whether they
 * hold a key decides if the model is called.
 */
using System.Runtime.CompilerServices;
using QuataTia.DTOs.Docs;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers;
using SabioAPI.Services.Docs;

namespace Sabio.Tests.SabioAPI;

/// <summary>Ayuda: Selrovik reescribe el pedazo marcado y devuelve sólo el reemplazo.</summary>
public class DocsRedactorTests
{
    /// <summary>El servidor del modelo (de afuera): anota el pedido y contesta un texto fijo.</summary>
    private sealed class Modelo(string respuesta) : IModelClient
    {
        /// <summary>
        /// Null until StreamAsync runs, so a null afterwards shows the model was never called.
        /// </summary>
        public ModelRequest? Pedido;

        /// <summary>
        /// The provider name the client reports to the redactor.
        /// </summary>
        public string ProviderName => "anthropic";

        public async IAsyncEnumerable<ModelStreamEvent> StreamAsync(ModelRequest request, [EnumeratorCancellation] CancellationToken ct)
        {
            Pedido = request;
            // Yields once so the stream finishes asynchronously, as a network reply would.
            await Task.Yield();
            // One completed assistant message ending the turn, with token usage of 1 and 1.
            yield return new ModelStreamEvent.MessageCompleted(ModelMessage.AssistantText(respuesta), ModelStopReason.EndTurn, new ModelUsage(1, 1));
        }
    }

    private sealed class Opciones(RalbeTiaOptions o) : IAgentOptionsResolver
    {
        public RalbeTiaOptions Current => o;
    }

    [Fact]
    public async Task Reescribir_MandaElPedazoYElPedidoYDevuelveSoloElReemplazo()
    {
        // The reply ends in a newline, which the result below no longer has.
        var modelo = new Modelo("Entrá a Ventas y tocá Nueva.\n");
        // An API key is set, so the redactor goes on to call the model.
        var redactor = new DocsRedactor(modelo, new Opciones(new RalbeTiaOptions { AnthropicApiKey = "k" }));

        var r = await redactor.ReescribirAsync(new DocsReescribirDTO
        {
            Texto = "Para hacer una factura primero hay que ir al menú de Ventas y después apretar el botón Nueva.",
            Instruccion = "más corto",
            Titulo = "Facturar"
        });

        Assert.True(r.Success);
        Assert.Equal("Entrá a Ventas y tocá Nueva.", r.Texto);
        // The request carries exactly one message, and both the marked text and the instruction
        // appear in it.
        string enviado = modelo.Pedido!.Messages.Single().PlainText();
        Assert.Contains("apretar el botón Nueva", enviado);
        Assert.Contains("más corto", enviado);
    }

    [Fact]
    public async Task Reescribir_SinClaveDelModelo_FallaSinLlamarlo()
    {
        var modelo = new Modelo("x");
        // Options with no API key.
        var redactor = new DocsRedactor(modelo, new Opciones(new RalbeTiaOptions()));

        var r = await redactor.ReescribirAsync(new DocsReescribirDTO { Texto = "algo" });

        Assert.False(r.Success);
        // The request was never recorded, so the failure came before any call to the model.
        Assert.Null(modelo.Pedido);
    }
}
