namespace SabioAPI.Services.TiendaActividad;

/// <summary>Cómo terminó una consulta que devuelve <see cref="ServiceResult{T}"/>.</summary>
public enum ServiceResponseCode
{
    Ok,
    Error,
}
