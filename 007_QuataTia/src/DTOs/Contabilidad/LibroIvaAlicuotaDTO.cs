/*
 * Holds one IVA Alicuota with its Neto base and Iva amount.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaAlicuotaDTO
{
    public decimal Alicuota { get; set; }
    public decimal Iva { get; set; }
    public decimal Neto { get; set; }
}
