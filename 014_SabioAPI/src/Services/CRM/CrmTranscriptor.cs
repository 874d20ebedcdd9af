/*
 * Transcribes stored WhatsApp audio messages in the background, away from the request that queued
 * them. Encolar puts (alias, ticket, detail) triples on a bounded queue, and one loop started by
 * the constructor takes them off one at a time. For each item, a scope tied to the company's AI
 * database checks in turn the company setting, the agent options and whether a transcript already
 * exists. It then loads the stored file into memory and transcribes it within two minutes. Last,
 * it saves the trimmed text and tells the inbox that the ticket changed.
 */
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Configuration;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using SabioAPI.SabioIA.Services.Multimodal;
using System.Threading.Channels;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Procesador interno de transcripción de audios de WhatsApp.
/// No participa del flujo entrante.
/// </summary>
public sealed class CrmTranscriptor : ICrmTranscriptor
{
    private readonly IServiceScopeFactory _scopes;

    /// <summary>
    /// With 500 items waiting, a new write evicts the oldest one instead of waiting, so callers
    /// never block; an evicted audio just stays untranscribed.
    /// </summary>
    private readonly Channel<(string alias, int ticket, int detalle)> _fila = Channel.CreateBounded<(string alias, int ticket, int detalle)>(
        new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest });

    public CrmTranscriptor(IServiceScopeFactory scopes)
    {
        _scopes = scopes;

        using AsyncFlowControl flow = ExecutionContext.SuppressFlow();
        // Flow is suppressed so this long-lived loop does not keep the constructing caller's
        // execution context, such as AsyncLocal values, for its whole life.
        _ = Task.Run(ProcesarAsync);
    }

    public void Encolar(string alias, int ticketNumero, int detalleNumero)
    {
        // The result of TryWrite is ignored; with DropOldest the write does not wait for room.
        _fila.Writer.TryWrite((alias, ticketNumero, detalleNumero));
    }

    private async Task ProcesarAsync()
    {
        await foreach ((string alias, int ticket, int detalle) in _fila.Reader.ReadAllAsync())
        {
            // Each item gets its own catch, so one failed transcription is logged and the loop
            // goes on with the next.
            try
            {
                await TranscribirAsync(alias, ticket, detalle);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CRM: no se pudo transcribir el audio {Detalle} ({Alias})", detalle, alias);
            }
        }
    }

    private async Task TranscribirAsync(string alias, int ticket, int detalle)
    {
        await using AsyncServiceScope scope = _scopes.CreateAsyncScope();

        // El audio está en la base de la empresa: el alcance va por delante
        // de todo lo que se pregunta.
        IServiceProvider sp = scope.ServiceProvider.UsarEmpresaIA(alias);
        if (!sp.GetRequiredService<ICrmServicioConfig>().Leer(alias).TranscribirAudios)
            return;

        RalbeTiaOptions opciones = sp.GetRequiredService<IAgentOptionsResolver>().Current;
        if (!opciones.Enabled || !opciones.HasConfiguredApiKey())
            return;

        ICrmMediaStorageService medios = sp.GetRequiredService<ICrmMediaStorageService>();
        // An existing transcript ends the work, so the same detail can be queued again without a
        // second transcription.
        if (!string.IsNullOrWhiteSpace(medios.LeerTranscripcion(alias, detalle)))
            return;

        (Stream archivo, string? contentType, string nombre)? guardado = medios.ObtenerArchivo(alias, detalle);
        if (guardado is null)
            return;

        byte[] bytes;
        // The stored stream is copied fully into memory and disposed, because the request takes a
        // byte array.
        await using (Stream stream = guardado.Value.archivo)
        {
            using var memoria = new MemoryStream();
            await stream.CopyToAsync(memoria);
            bytes = memoria.ToArray();
        }

        if (bytes.Length == 0)
            return;

        ISabioAIAudioTranscriptionService transcripcion = sp.GetRequiredService<ISabioAIAudioTranscriptionService>();

        // Cancels the transcription call after two minutes.
        using var tope = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        SabioAIAudioTranscriptionResult resultado = await transcripcion.TranscribeAsync(new SabioAIAudioTranscriptionRequest
        {
            AudioBytes = bytes,
            MimeType = guardado.Value.contentType,
            FileName = guardado.Value.nombre,
        }, tope.Token);

        if (!resultado.Success || string.IsNullOrWhiteSpace(resultado.Text))
            return;

        // The text is saved before the inbox is notified, so the refetch it triggers already finds
        // it.
        await sp.GetRequiredService<ICRMTicketsService>().GuardarTranscripcionMensajeAsync(
            detalle, resultado.Text.Trim(), alias);

        // Aviso para que la bandeja pida de nuevo el ticket y traiga el texto.
        sp.GetRequiredService<IBandejaWhatsAppService>().AvisarCambioDeTicket(alias, ticket);
    }
}
