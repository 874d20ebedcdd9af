/*
 * One cash exchange line with an amount and an optional account.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CanjeEfectivoLineaDTO
{
    public decimal Monto { get; set; }
    public string? Cuenta { get; set; }
}
