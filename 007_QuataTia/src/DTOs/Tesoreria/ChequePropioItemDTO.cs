/*
 * One own check as listed, with its checkbook, number, type and state, dates, amount, holder and
 * entry, plus a flag for whether it may be printed.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ChequePropioItemDTO
{
    public int Asient { get; set; }
    public short Banco { get; set; }
    public short Cheque { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// All four dates and Monto are nullable, so a check missing any of them keeps null there
    /// instead of a default value.
    /// </summary>
    public DateTime? Feccon { get; set; }
    public DateTime? Fecest { get; set; }
    public DateTime? Fecha { get; set; }
    public DateTime? Fecven { get; set; }
    public decimal? Monto { get; set; }
    /// <summary>
    /// Noalao and Presup are shorts, not bools, unlike the matching flags in the request types.
    /// </summary>
    public short Noalao { get; set; }
    public string Nomban { get; set; } = string.Empty;
    public string Nomtip { get; set; } = string.Empty;
    public int Nromov { get; set; }
    public int Numero { get; set; }
    public short Numest { get; set; }
    public short Presup { get; set; }
    public bool PuedeImprimirCheque { get; set; }
    public short Reglon { get; set; }
    public short Tipo { get; set; }
    public string Titula { get; set; } = string.Empty;
    public string Usado { get; set; } = string.Empty;
}
