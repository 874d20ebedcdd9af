/*
 * One register option with a name, a number and an open turn number.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasOpcionDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int NromovTurnoAbierto { get; set; }
    public int Numero { get; set; }
}
