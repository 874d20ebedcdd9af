/*
 * One rate bucket: an Alicuota with its Neto and Iva amounts.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaAlicuotaDTO
{
    public decimal Alicuota { get; set; }
    public decimal Iva { get; set; }
    public decimal Neto { get; set; }
}
