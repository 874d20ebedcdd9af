/*
 * Print request for transfers, listing their entry numbers and a format.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasImprimirTraspasoRequestDTO
{
    public List<int> Asientos { get; set; } = new();
    public string Formato { get; set; } = string.Empty;
}
