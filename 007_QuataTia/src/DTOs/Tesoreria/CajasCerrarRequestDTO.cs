/*
 * Identifies by turn number the cash turn to close.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasCerrarRequestDTO
{
    public int NroTurno { get; set; }
}
