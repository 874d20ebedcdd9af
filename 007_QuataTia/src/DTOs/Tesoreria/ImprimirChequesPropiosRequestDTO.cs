/*
 * Print request holding the list of own checks to print.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ImprimirChequesPropiosRequestDTO
{
    public List<ImprimirChequePropioLineaDTO> Lineas { get; set; } = new();
}
