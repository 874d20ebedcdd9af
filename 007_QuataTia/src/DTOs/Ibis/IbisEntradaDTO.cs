/*
 * Holds a single nullable Codigo string, which is null when omitted.
 */
namespace QuataTia.DTOs.Ibis;

public class IbisEntradaDTO
{
    public string? Codigo { get; set; }
}
