using System.Text.Json;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Tools;

namespace Sabio.Tests.SabioAPI;

// La herramienta que guarda archivos para la ayuda no baja los videos de YouTube: los manda a enlazar.
public class DocsTests
{
    [Fact]
    public async Task UnVideoDeYouTubeNoSeBajaSeEnlaza()
    {
        var contexto = new ToolExecutionContext(
            new AgentPrincipal("demo", "u", "Interno") { Alcance = AgentDataScope.Indeterminado },
            new AgentEventEmitter("s", "t", []), new HashSet<string>());
        var argumentos = JsonDocument.Parse("""{"url":"https://www.youtube.com/watch?v=abc"}""").RootElement;

        var resultado = await new DocsArchivoTool(null!, null!).ExecuteAsync(argumentos, contexto, CancellationToken.None);

        Assert.True(resultado.IsError);
        Assert.Contains("::youtube[https://www.youtube.com/watch?v=abc]", resultado.ModelContent);
    }
}
