/*
 * Request carrying a CobPagDraftSnapshot, an optional CodigoComprobante, an IdempotencyKey and a
 * list of images; Snapshot has no initializer and is null until set.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class GrabarProvisorioRequestDTO
{
    public string? CodigoComprobante { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public List<GrabarProvisorioImagenDTO> Imagenes { get; set; } = new();
    public CobPagDraftSnapshot Snapshot { get; set; }
}
