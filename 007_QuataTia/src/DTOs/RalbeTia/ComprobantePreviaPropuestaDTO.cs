/*
 * Holds a proposal and its items. Revision starts at zero and Aplicado starts false, so a fresh
 * instance reads as revision 0 and not applied.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobantePreviaPropuestaDTO
{
    public string AliasDatos { get; set; } = string.Empty;
    public bool Aplicado { get; set; }
    public string Id { get; set; } = string.Empty;
    public List<ComprobantePreviaItemVistaDTO> Items { get; set; } = new();
    public string Operador { get; set; } = string.Empty;
    public int Revision { get; set; }
}
