/*
 * Agent tool used by an API that has no copy of the code: it forwards the question and optional
 * context to the central's investigator over HTTP and turns the reply into a tool result. It first
 * validates pregunta and then requires CentralBaseUrl; when either is missing it returns an error
 * result without touching the network. The request goes through the named client Cliente with the
 * code key header. The reply DTO maps to an error result when Error is set, or to the explanation
 * plus its version as metadata otherwise. Transport, JSON and content-type exceptions become error
 * results, and any other exception propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Codigo;

/// <summary>
/// Lo que usa una API sin copia del código: le pasa la pregunta al investigador de la central
/// (POST {central}/codigo/investigar, con la clave de código en su encabezado) y devuelve la
/// explicación que vuelve.
/// </summary>
public sealed class InvestigarCodigoTool(IHttpClientFactory http, IOptions<RalbeTiaOptions> options) : IAgentTool
{
    /// <summary>El cliente HTTP que se registra sin copia del código.</summary>
    public const string Cliente = "SabioCodigoCentral";

    /// <summary>
    /// The name matches HerramientasDeCodigo.Investigar, which InvestigadorDeCodigo filters out, so
    /// this tool is never offered to the investigator itself. The 660-second timeout is longer than
    /// that investigator's 480-second wall-clock budget.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = HerramientasDeCodigo.Investigar,
        Description = """
            Le pregunta al investigador de código de la central cómo hace algo el producto (quién lee
            un dato, qué condición dispara un mensaje, qué hace una pantalla). Tarda: pasá la pregunta
            entera y, en `contexto`, en qué está parado el usuario. La respuesta es para entender: el
            código no se muestra a nadie.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["pregunta"] = new JsonObject { ["type"] = "string", ["description"] = "Qué querés saber del código." },
                ["contexto"] = new JsonObject { ["type"] = "string", ["description"] = "Opcional: pantalla, mensaje o dato que sirva para entender la pregunta." }
            },
            ["required"] = new JsonArray("pregunta")
        },
        Category = ToolCategory.Lectura,
        RequiredCapability = "agent.codigo.leer",
        Limits = new ToolLimits(MaxResultChars: 40_000, TimeoutSeconds: 660)
    };

    public string DescribeCall(JsonElement arguments) => "Investigando el código";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The value is trimmed first, so a question made only of whitespace is treated as missing.
        var pregunta = ToolArguments.GetString(arguments, "pregunta")?.Trim();
        if (string.IsNullOrEmpty(pregunta))
        {
            return ToolResult.Error("Falta el parámetro 'pregunta'.");
        }

        var central = options.Value.CentralBaseUrl;
        if (string.IsNullOrWhiteSpace(central))
        {
            return ToolResult.Error("Esta API no tiene el código del producto ni una central configurada a quien preguntarle.");
        }

        try
        {
            // Trailing slashes are stripped from the central's base URL before Ruta is appended.
            // Contexto is trimmed and stays null when the argument is absent.
            using var request = new HttpRequestMessage(HttpMethod.Post, central.TrimEnd('/') + CodigoCentral.Ruta)
            {
                Content = JsonContent.Create(new InvestigacionDeCodigoPedidoDTO
                {
                    Pregunta = pregunta,
                    Contexto = ToolArguments.GetString(arguments, "contexto")?.Trim()
                })
            };
            request.Headers.Add(CodigoCentral.Encabezado, CodigoCentral.Clave);
            using var client = http.CreateClient(Cliente);
            // The status code is not checked before the body is read as the DTO; it only shows up
            // in the message when the body deserializes to null.
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var respuesta = await response.Content
                .ReadFromJsonAsync<InvestigacionDeCodigoRespuestaDTO>(cancellationToken: cancellationToken).ConfigureAwait(false);
            if (respuesta is null)
            {
                return ToolResult.Error($"La central no respondió ({(int)response.StatusCode}).");
            }

            // A non-empty Error takes precedence over any explanation in the same reply.
            return !string.IsNullOrEmpty(respuesta.Error)
                ? ToolResult.Error(respuesta.Error)
                : ToolResult.Ok(respuesta.Explicacion, new Dictionary<string, object> { ["version"] = respuesta.Version });
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException)
        {
            // NotSupportedException covers a response content type that ReadFromJsonAsync does not
            // accept.
            return ToolResult.Error($"No se pudo preguntar a la central: {ex.Message}");
        }
    }
}
