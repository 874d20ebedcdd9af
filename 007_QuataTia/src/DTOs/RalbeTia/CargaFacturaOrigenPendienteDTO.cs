/*
 * Groups the header values of one pending source with its list of CargaFacturaOrigenRenglonDTO
 * rows. Every string and list starts empty so a fresh instance serializes without nulls, while
 * Fecha is a nullable DateTime and stays null until set.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaOrigenPendienteDTO
{
    public string Compro { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public short Moneda { get; set; }
    public int NroOcRaiz { get; set; }
    public string Nrocom { get; set; } = string.Empty;
    public string NrocomCrudo { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string OcRaiz { get; set; } = string.Empty;
    public List<string> OtrosCompro { get; set; } = new();
    public List<CargaFacturaOrigenRenglonDTO> Renglones { get; set; } = new();
}
