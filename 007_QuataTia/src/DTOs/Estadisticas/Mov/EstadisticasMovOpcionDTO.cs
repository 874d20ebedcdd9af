/*
 * A Texto/Valor pair of strings, both defaulting to empty.
 */
namespace QuataTia.DTOs.Estadisticas.Mov;

public class EstadisticasMovOpcionDTO
{
    public string Texto { get; set; } = string.Empty;
    public string Valor { get; set; } = string.Empty;
}
