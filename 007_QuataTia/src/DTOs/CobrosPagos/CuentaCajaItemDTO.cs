/*
 * Caja account option with Nombre, Numero and NromovTurnoAbierto, like CajaOpcionDTO except that
 * Numero is an int here rather than a short.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CuentaCajaItemDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int NromovTurnoAbierto { get; set; }
    public int Numero { get; set; }
}
