/*
 * One Incidencia entry: a Nombre with a Monto and a Pct.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosIncidenciaDTO
{
    public decimal Monto { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Pct { get; set; }
}
