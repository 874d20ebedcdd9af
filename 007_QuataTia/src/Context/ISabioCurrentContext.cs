namespace QuataTia.Context;

/// <summary>
/// El contexto de la petición en curso, que los servicios reciben como parámetro
/// (TiendaActividadService.TurnoAsync lo recibe y no lee nada de él).
/// </summary>
public interface ISabioCurrentContext
{
}
