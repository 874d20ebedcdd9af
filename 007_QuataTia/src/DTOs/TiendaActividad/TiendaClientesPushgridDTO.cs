/*
 * Wraps TiendaClienteFilaDTO rows in Data, which is empty by default.
 */
namespace QuataTia.DTOs.TiendaActividad;

public class TiendaClientesPushgridDTO
{
    public List<TiendaClienteFilaDTO> Data { get; set; } = new();
}
