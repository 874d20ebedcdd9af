/*
 * One line sent for the percepcion calculation: article code, quantity, net amount, IVA, Tippro
 * and an optional Percep code.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class CalcularPercepcionesLineaDTO
{
    public decimal Cantidad { get; set; }
    public string CodArt { get; set; } = string.Empty;
    public decimal Iva { get; set; }
    public decimal MontoNeto { get; set; }
    public string? Percep { get; set; }
    public int Tippro { get; set; }
}
