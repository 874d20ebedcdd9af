/*
 * One quality row with Nombre, Kilos, Precio, Participacion, Ponderacion and an EsTotal flag.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosCalidadDTO
{
    public bool EsTotal { get; set; }
    public decimal Kilos { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Participacion { get; set; }
    public decimal Ponderacion { get; set; }
    public decimal Precio { get; set; }
}
