/*
 * Print request for turns, holding the turn filters and an output format.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasImprimirRequestDTO
{
    public CajasTurnoFiltrosDTO Filtros { get; set; }
    public string Formato { get; set; } = string.Empty;
}
