/*
 * Extends ResponseModelDTO with the resulting NroComprobante as text and an int NumeroAsiento,
 * which is 0 until set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CobrosPagos;

public class GrabarComprobanteContableResponseDTO : ResponseModelDTO
{
    public string NroComprobante { get; set; } = string.Empty;
    public int NumeroAsiento { get; set; }
}
