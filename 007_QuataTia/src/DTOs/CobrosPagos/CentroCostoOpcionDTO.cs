/*
 * Option pairing an int Numero with its Nombre.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CentroCostoOpcionDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
