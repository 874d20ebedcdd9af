/*
 * Bank account option with a short Banco and Moneda, a Nombre and an int Numero.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CuentaBancoItemDTO
{
    public short Banco { get; set; }
    public short Moneda { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
