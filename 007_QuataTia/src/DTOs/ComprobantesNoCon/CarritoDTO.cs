/*
 * LineasArticulos is a list of object, so its items carry no compile-time type; Totales is a
 * single decimal.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class CarritoDTO
{
    public List<object> LineasArticulos { get; set; } = new();
    public decimal Totales { get; set; }
}
