/*
 * Combines one hacienda result: the Calidades rows, the Faena, Cuarteo, Desposte and Conclusiones
 * sections, and PrecioGanchoEfectivo.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosDTO
{
    public List<HaciendaResultadosCalidadDTO> Calidades { get; set; } = new();
    /// <summary>
    /// The four section properties have no initializer and are null until assigned.
    /// </summary>
    public HaciendaResultadosConclusionesDTO Conclusiones { get; set; }
    public HaciendaResultadosCuarteoDTO Cuarteo { get; set; }
    public HaciendaResultadosDesposteDTO Desposte { get; set; }
    public HaciendaResultadosFaenaDTO Faena { get; set; }
    public decimal PrecioGanchoEfectivo { get; set; }
}
