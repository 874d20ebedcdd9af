/*
 * Bundles a ComproDestino code, a HaySaldo flag, a list of pending sources and a list of declared
 * rule texts; both lists start empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaReglasDTO
{
    public string ComproDestino { get; set; } = string.Empty;
    public bool HaySaldo { get; set; }
    public List<CargaFacturaOrigenPendienteDTO> Origenes { get; set; } = new();
    public List<string> ReglasDeclaradas { get; set; } = new();
}
