/*
 * Declares an empty class, so its instances carry no data.
 */
namespace QuataTia.DTOs.TiendaActividad;

public class TiendaActividadDiaryDTO
{
}
