namespace QuataTia.DTOs.TiendaActividad;

/// <summary>
/// Una fila de cuenta corriente de la tienda: los accesos para pedir (Datos) y el cupo (Limite).
/// </summary>
public class TiendaCtacteFilaDTO
{
    public string? Datos { get; set; }
    public decimal Limite { get; set; }
}
