/*
 * Image payload with optional Base64 content and ContentType, both null when omitted.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class GrabarProvisorioImagenDTO
{
    public string? Base64 { get; set; }
    public string? ContentType { get; set; }
}
