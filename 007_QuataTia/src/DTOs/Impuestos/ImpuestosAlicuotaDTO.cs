/*
 * A named Alicuota that may be null, with Desde and Hasta dates and an Origen string.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosAlicuotaDTO
{
    public string Nombre { get; set; } = string.Empty;
    public decimal? Alicuota { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public string Origen { get; set; } = string.Empty;
}
