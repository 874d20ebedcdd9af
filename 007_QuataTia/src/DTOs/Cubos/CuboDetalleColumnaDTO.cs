/*
 * Names one column of a detail result together with its type held as text.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboDetalleColumnaDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
}
