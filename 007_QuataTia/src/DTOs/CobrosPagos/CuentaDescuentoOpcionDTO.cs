/*
 * Option pairing a Cuenta code with its Descripcion.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CuentaDescuentoOpcionDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
}
