/*
 * One sheet line at position Indice with a Codart, its Campos, Neto and Iva amounts and a
 * SePuedeQuitar flag.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaRenglonDTO
{
    public List<CargaFacturaHojaCampoDTO> Campos { get; set; } = new();
    public string Codart { get; set; } = string.Empty;
    public int Indice { get; set; }
    public decimal Iva { get; set; }
    public decimal Neto { get; set; }
    public bool SePuedeQuitar { get; set; }
}
