/*
 * Option with a Cuenta code, its description, a short Moneda and the NombreMoneda.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CuentaImputableOpcionDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public short Moneda { get; set; }
    public string NombreMoneda { get; set; } = string.Empty;
}
