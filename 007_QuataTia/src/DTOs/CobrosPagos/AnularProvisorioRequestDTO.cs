/*
 * Carries a Motivo text that defaults to empty.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class AnularProvisorioRequestDTO
{
    public string Motivo { get; set; } = string.Empty;
}
