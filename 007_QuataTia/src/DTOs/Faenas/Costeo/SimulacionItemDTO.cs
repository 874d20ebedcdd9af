/*
 * One stored simulation listed by Numero, Nombre and Fecha; Parametros and Resultado are nullable
 * and may be absent.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionItemDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public SimulacionParametrosDTO? Parametros { get; set; }
    public SimulacionResultadoDTO? Resultado { get; set; }
}
