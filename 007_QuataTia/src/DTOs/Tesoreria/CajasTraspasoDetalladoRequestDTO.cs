/*
 * Detailed transfer from one origin turn to a destination register, with source lines, destination
 * lines, a text note, a budget flag and an option to close the register.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasTraspasoDetalladoRequestDTO
{
    public bool CerrarCaja { get; set; }
    public List<CajasTraspasoLineaDTO> Destinos { get; set; } = new();
    public List<CajasTraspasoLineaDTO> Lineas { get; set; } = new();
    public short NroCajaDest { get; set; }
    public int NroTurnoOrig { get; set; }
    public string Obsolmedorn { get; set; } = string.Empty;
    public bool Presup { get; set; }
}
