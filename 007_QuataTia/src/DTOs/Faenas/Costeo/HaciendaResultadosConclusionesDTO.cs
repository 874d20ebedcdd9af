/*
 * Holds the Conclusiones part of HaciendaResultadosDTO: the Incidencia list plus Kg, Part and Pond
 * decimals for Nobles and Gancho, KgPonderadoTotal and Ponderado.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosConclusionesDTO
{
    public List<HaciendaResultadosIncidenciaDTO> Incidencia { get; set; } = new();
    public decimal KgGanchoMix { get; set; }
    public decimal KgNobles { get; set; }
    public decimal KgPonderadoTotal { get; set; }
    public decimal PartGancho { get; set; }
    public decimal PartNobles { get; set; }
    public decimal PondGancho { get; set; }
    public decimal PondNobles { get; set; }
    public decimal Ponderado { get; set; }
}
