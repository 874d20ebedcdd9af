/*
 * Amounts of a sheet in one Moneda: Neto, Iva, Descuento, PercepcionIva, PercepcionIibb and Total,
 * plus a PorAlicuota breakdown. Nothing here checks that they add up.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaImportesDTO
{
    public decimal Descuento { get; set; }
    public decimal Iva { get; set; }
    public string Moneda { get; set; } = string.Empty;
    public decimal Neto { get; set; }
    public decimal PercepcionIibb { get; set; }
    public decimal PercepcionIva { get; set; }
    public List<CargaFacturaAlicuotaDTO> PorAlicuota { get; set; } = new();
    public decimal Total { get; set; }
}
