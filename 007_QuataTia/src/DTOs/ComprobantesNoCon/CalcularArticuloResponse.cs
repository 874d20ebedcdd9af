/*
 * Returns a computed article line, or an error text and code. Success starts true.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class CalcularArticuloResponse
{
    public bool Success { get; set; } = true;
    public LineaArticuloDTO? Articulo { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
}
