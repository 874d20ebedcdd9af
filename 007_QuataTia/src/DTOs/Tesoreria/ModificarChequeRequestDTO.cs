/*
 * Changes to one check selected by Numint: bank, number, dates, holder and kind flags.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ModificarChequeRequestDTO
{
    public short Banco { get; set; }
    /// <summary>
    /// Docume, E_Cheq, Noalao and Tercer are nullable bools, so an unset kind is null rather than
    /// false.
    /// </summary>
    public bool? Docume { get; set; }
    public bool? E_Cheq { get; set; }
    public DateTime Fecha { get; set; }
    public DateTime Fecven { get; set; }
    public bool? Noalao { get; set; }
    public int Numero { get; set; }
    public int Numint { get; set; }
    public bool? Tercer { get; set; }
    public string Titula { get; set; } = string.Empty;
}
