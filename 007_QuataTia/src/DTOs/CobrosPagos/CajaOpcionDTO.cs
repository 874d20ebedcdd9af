/*
 * Option with a Nombre, a short Numero and an int NromovTurnoAbierto.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CajaOpcionDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int NromovTurnoAbierto { get; set; }
    public short Numero { get; set; }
}
