/*
 * Exposes an authenticated POST endpoint that decodes base64 audio from a JSON body and passes the
 * bytes, MIME type and file name to the transcription service, replying with the text or an error
 * as JSON. The authorization attribute and the endpoint filter run before the handler.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.SabioIA.Services.Multimodal;

namespace SabioAPI.SabioIA.Controllers;

public static class SabioAIAudioMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/sabioia/audio/transcribe", [Authorize] async (
                [FromBody] SabioAIAudioTranscriptionHttpRequest request,
                [FromServices] ISabioAIAudioTranscriptionService transcriptionService,
                HttpContext context) =>
            {
                if (string.IsNullOrWhiteSpace(request.AudioBase64))
                    return Results.BadRequest(new { success = false, error = "AudioBase64 no puede estar vacío." });

                byte[] bytes;

                try
                {
                    // Convert.FromBase64String throws on malformed input, and the catch turns any
                    // such failure into a 400 instead of a server error.
                    bytes = Convert.FromBase64String(request.AudioBase64);
                }
                catch
                {
                    return Results.BadRequest(new { success = false, error = "AudioBase64 no es válido." });
                }

                // The request's abort token is passed on, so a client disconnect can cancel the
                // transcription.
                var result = await transcriptionService.TranscribeAsync(
                    new SabioAIAudioTranscriptionRequest
                    {
                        AudioBytes = bytes,
                        MimeType = request.MimeType,
                        FileName = request.FileName
                    },
                    context.RequestAborted);

                // Service failures also return 400, carrying the service's own error text.
                return result.Success
                    ? Results.Ok(new { success = true, text = result.Text })
                    : Results.BadRequest(new { success = false, error = result.Error });
            })
            .WithName("PostSabioIAAudioTranscribe")
            .WithTags("SabioIA")
            .WithSummary("Transcribe un audio del chat de Selrovik.")
            .AddEndpointFilter(SabioAPI.RalbeTia.RalbeTiaMinimalController.SoloConPermisoDeSelrovikAsync);
    }
}
