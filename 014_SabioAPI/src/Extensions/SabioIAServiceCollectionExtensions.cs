using System.Net.Http.Headers;
using System.Collections.Concurrent;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Empresas;
using SabioAPI.SabioIA.Services.Multimodal;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Despliegue;

namespace SabioAPI.Extensions;

/// <summary>
/// Registers the AI services: image analysis, audio transcription, live dictation, file processing
/// and a chat service that uses the company's OpenAI key when it has one.
/// </summary>
public static class SabioIAServiceCollectionExtensions
{
    public static IServiceCollection AddSabioIAServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<ISabioIAEnabledService, SabioIAEnabledService>();
        services.AddSingleton<ISabioIAAppSettingsService, SabioIAAppSettingsService>();

        // Configuración de IA por empresa y empresa que está atendiendo el pedido.
        services.AddSingleton<IaEmpresaConfig>();
        services.AddScoped<IaEmpresaActual>();

        // ── Análisis visual de imágenes ──
        // Cliente dedicado contra OpenAI, con la clave del servidor.
        services.AddHttpClient<ISabioAIVisionAnalysisService, SabioAIVisionAnalysisService>((sp, http) =>
        {
            var settings = sp.GetRequiredService<ISabioIAAppSettingsService>();
            http.BaseAddress = new Uri("https://api.openai.com");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.OpenAIApiKey);
        });

        // ── Transcripción de audio (mic → texto) ──
        // Cliente dedicado contra ElevenLabs, con un tiempo de espera largo.
        services.AddHttpClient<ISabioAIAudioTranscriptionService, SabioAIAudioTranscriptionService>(http =>
        {
            http.BaseAddress = new Uri("https://api.elevenlabs.io");
            http.Timeout = TimeSpan.FromMinutes(10);
        });

        // ── Transcripción de audios largos ──
        services.AddScoped<SabioAITranscripcionLarga>();

        // ── Dictado en vivo ──
        services.AddSingleton<SabioAIDictadoEnVivoRelay>();

        services.AddScoped<FileProcessorService>();

        // One HTTP client shared by every chat service built below, so each new (model, key) pair
        // reuses its connection pool instead of opening sockets of its own.
        var openAiHttpClient = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                // Solo se tolera la cadena cuando lo único que falla es poder consultar la
                // revocación, y no porque el certificado haya sido revocado.
                RemoteCertificateValidationCallback = (_, _, chain, sslPolicyErrors) =>
                {
                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None) return true;
                    // Any other error, such as a name mismatch, or a missing chain, is rejected
                    // outright.
                    if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors || chain is null)
                        return false;
                    return chain.ChainStatus.All(estado =>
                        estado.Status is System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError
                                      or System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown
                                      or System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.OfflineRevocation);
                },
            },
        });

        services.AddKernel();

        // Un servicio de chat por (modelo, clave), compartido entre pedidos.
        var chatPorClave = new ConcurrentDictionary<(string Modelo, string Clave), IChatCompletionService>();
        // Scoped so each request resolves the key of the company it is serving; the service itself
        // comes from the shared cache, so two requests with the same model and key get the same
        // instance.
        services.AddScoped<IChatCompletionService>(sp =>
        {
            var settings = sp.GetRequiredService<ISabioIAAppSettingsService>();
            // A company key replaces the server key; when the company has none, the server key is
            // used.
            var apiKeyFinal = sp.GetRequiredService<IaEmpresaConfig>()
                                 .OpenAIApiKeyEnLugarDeLaDelServidor(sp.GetRequiredService<IaEmpresaActual>().Alias)
                              ?? settings.OpenAIApiKey;
            var modelo = settings.OpenAIModel;

            // An empty or blank key is swapped for a fixed placeholder so the cache still gets a
            // usable entry; calls made with it fail at OpenAI instead of while building the
            // service.
            return chatPorClave.GetOrAdd(
                (modelo, string.IsNullOrWhiteSpace(apiKeyFinal) ? "la-empresa-no-tiene-clave-de-openai-cargar-la-suya" : apiKeyFinal),
                clave => new OpenAIChatCompletionService(clave.Modelo, clave.Clave, null, openAiHttpClient));
        });

        services.AddScoped<IImportacionPedidoService, ImportacionPedidoService>();

        // ── Conciliación automática con IA ──
        services.AddScoped<IConciliacionIAService, ConciliacionIAService>();

        // ── Documentos compras ──
        services.AddScoped<ICargaFacturaIAService, CargaFacturaIAService>();

        return services;
    }
}
