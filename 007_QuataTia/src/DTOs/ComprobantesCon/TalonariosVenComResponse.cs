/*
 * Lists TalonarioOpcionDTO options with a suggested number. Letra starts null and
 * TalonarioSugerido is zero when unset.
 */
using QuataTia.DTOs.CobrosPagos;

namespace QuataTia.DTOs.ComprobantesCon;

public class TalonariosVenComResponse
{
    public string? Letra { get; set; }
    public short TalonarioSugerido { get; set; }
    public List<TalonarioOpcionDTO> Talonarios { get; set; } = new();
}
