/*
 * Filters a trozado listing by Faena, with Pagina and RegistrosPorPagina, a SoloExcedidas switch
 * and an UmbralMerma decimal.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaTrozadoFiltrosDTO
{
    public int Faena { get; set; }
    public int Pagina { get; set; }
    public int RegistrosPorPagina { get; set; }
    public bool SoloExcedidas { get; set; }
    public decimal UmbralMerma { get; set; }
}
