/*
 * Accepts an audio clip as base64 text in a JSON body, decodes it and passes the bytes to the
 * injected transcription service labelled as WebM audio, then turns the service result into an
 * HTTP response. A successful result returns its text. One specific "no text returned" error
 * returns empty text with 200. One specific configuration error returns 503, and every other
 * failure returns 502.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.SabioIA.Services.Multimodal;

namespace SabioAPI.MinimalControllers.Articulos;

public class AudioSearchMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost(
            "/catalogo/transcribir-audio",
            [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] TranscribirAudioRequest request, [FromServices] ISabioAIAudioTranscriptionService transcripcion, HttpContext context) =>
            {
                // Null, empty or whitespace input is rejected with 400 before decoding, so the
                // service never receives an empty byte array from an empty payload.
                if (string.IsNullOrWhiteSpace(request.AudioBase64))
                    return Results.BadRequest("AudioBase64 no puede estar vacío.");

                byte[] audio;
                // Convert.FromBase64String throws FormatException on malformed input, for example
                // a stray character or bad padding, and that is turned into a 400.
                try { audio = Convert.FromBase64String(request.AudioBase64); }
                catch (FormatException) { return Results.BadRequest("AudioBase64 no es válido."); }

                // MIME type and file name are fixed, so callers must send WebM audio.
                // RequestAborted cancels the transcription if the client disconnects.
                var resultado = await transcripcion.TranscribeAsync(
                    new SabioAIAudioTranscriptionRequest
                    {
                        AudioBytes = audio,
                        MimeType = "audio/webm",
                        FileName = "audio.webm"
                    },
                    context.RequestAborted);

                if (resultado.Success)
                    return Results.Ok(new { text = resultado.Text });

                // The match is on the exact error text, so if the service's wording changes, this
                // case falls through to the 502 branch.
                if (resultado.Error == "El modelo de transcripción no devolvió texto.")
                    return Results.Ok(new { text = string.Empty });

                // Only this exact configuration message about the server's transcription key maps
                // to 503. Any other error is reported as 502.
                var status = resultado.Error == "La empresa no tiene clave de ElevenLabs y el audio se transcribe con ElevenLabs. Se carga en la configuración del servidor, en la empresa (Clave de ElevenLabs)."
                    ? 503
                    : 502;
                return Results.Problem(resultado.Error, statusCode: status);
            });
    }
}

public record TranscribirAudioRequest(string AudioBase64);
