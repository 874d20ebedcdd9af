/*
 * Identifies a movement to delete by its entry, turn and number.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasEliminarMovimientoRequestDTO
{
    public int Asiento { get; set; }
    public int NroTurno { get; set; }
    public int Numero { get; set; }
}
