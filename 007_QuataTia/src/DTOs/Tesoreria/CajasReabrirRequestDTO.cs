/*
 * Identifies by turn number the cash turn to reopen.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasReabrirRequestDTO
{
    public int NroTurno { get; set; }
}
