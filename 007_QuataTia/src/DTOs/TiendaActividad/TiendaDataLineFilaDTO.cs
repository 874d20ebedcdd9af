namespace QuataTia.DTOs.TiendaActividad;

/// <summary>
/// Una fila de la data line de la tienda: los accesos para pedir (Datos) y la forma de pago.
/// </summary>
public class TiendaDataLineFilaDTO
{
    public string? Datos { get; set; }
    public string? Pago { get; set; }
}
