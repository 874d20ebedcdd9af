/*
 * A payment-type option: a number paired with its display name.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class TipoPagoOpcionDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
