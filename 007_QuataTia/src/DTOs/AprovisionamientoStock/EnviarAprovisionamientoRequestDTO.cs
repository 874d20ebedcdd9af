/*
 * Wraps one AprovisionamientoDTO, created up front so aprovision is not null on construction.
 */
namespace QuataTia.DTOs.AprovisionamientoStock;

public class EnviarAprovisionamientoRequestDTO
{
    public AprovisionamientoDTO aprovision { get; set; } = new();
}
