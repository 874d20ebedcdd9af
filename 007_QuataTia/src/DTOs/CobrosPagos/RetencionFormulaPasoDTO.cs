/*
 * One step of a retention formula: its order, code, description, optional formula text, and the
 * step's value as a decimal and as text, with an optional ValorGrabado and a state string.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class RetencionFormulaPasoDTO
{
    public short Orden { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string? Formula { get; set; }
    public decimal Valor { get; set; }
    public string ValorTexto { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike ValorTexto, which defaults to an empty string.
    /// </summary>
    public string? ValorGrabado { get; set; }
    public string Estado { get; set; } = string.Empty;
}
