/*
 * Filters for querying a turn's detail: turn number, responsible user, payment form, origin and
 * destination registers, and flags for budget or real entries.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasDetalleFiltrosDTO
{
    public bool CalcularSaldosIniciales { get; set; }
    public int? ForPag { get; set; }
    public int NroTurno { get; set; }
    public bool Presup { get; set; }
    public bool Reales { get; set; }
    public short Respon { get; set; }
    /// <summary>
    /// The Sin fields are ints rather than bools, while Presup and Reales are bools and soloPresup
    /// and soloReales are strings.
    /// </summary>
    public int SinCtaCte { get; set; }
    public int SinMone2 { get; set; }
    public int SinOtras { get; set; }
    public int SinPropios { get; set; }
    public int cajaDestinoId { get; set; }
    public int cajaOrigenId { get; set; }
    public string pagoID { get; set; } = string.Empty;
    public string soloPresup { get; set; } = string.Empty;
    public string soloReales { get; set; } = string.Empty;
}
