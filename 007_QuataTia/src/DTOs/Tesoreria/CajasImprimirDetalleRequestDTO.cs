/*
 * Print request for a turn's detail, holding its filters and an output format.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasImprimirDetalleRequestDTO
{
    public CajasDetalleFiltrosDTO Filtros { get; set; }
    public string Formato { get; set; } = string.Empty;
}
