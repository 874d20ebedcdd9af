/*
 * Names a cart event type, which defaults to "latido".
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class CarritoEventoDTO
{
    public string Tipo { get; set; } = "latido";
}
