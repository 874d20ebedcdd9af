/*
 * Returns the listed rows with a message, a Success flag, an Excluidos list, and two int totals,
 * BuzonCompartido and TotalSinTope, that default to zero.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioListadoResultDTO
{
    public int BuzonCompartido { get; set; }
    public bool ConActividad { get; set; }
    public List<string> Excluidos { get; set; } = new();
    public List<UsuarioListadoFilaDTO> Filas { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int TotalSinTope { get; set; }
}
