/*
 * Wraps a list of CajasArqueoItemDTO lines, which is empty by default.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasArqueoRequestDTO
{
    public List<CajasArqueoItemDTO> Items { get; set; } = new();
}
