/*
 * Quick transfer of a turn to a destination register, with change amounts for three columns, an
 * arqueo option and an option to close the register.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasTraspasoRapidoRequestDTO
{
    public decimal CambioMone1 { get; set; }
    public decimal CambioMone2 { get; set; }
    public decimal CambioOtras { get; set; }
    public bool CerrarCaja { get; set; }
    public bool ConArqueo { get; set; }
    public short NroCajaDestino { get; set; }
    public int NroTurno { get; set; }
}
