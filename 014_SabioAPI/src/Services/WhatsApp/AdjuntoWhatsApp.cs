namespace SabioAPI.Services.WhatsApp;

/*
 * Un archivo adjunto para mandar por WhatsApp.
 *
 *   Contenido     — los bytes del archivo
 *   MimeType      — el tipo MIME del archivo
 *   NombreArchivo — el nombre del archivo
 */
public record AdjuntoWhatsApp(byte[] Contenido, string MimeType, string NombreArchivo);
