/*
 * Bill rows to save for one turn and one currency.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasBilletesRequestDTO
{
    public List<CajasBilleteFilaDTO> Filas { get; set; } = new();
    public int Moneda { get; set; }
    public int NroTurno { get; set; }
}
