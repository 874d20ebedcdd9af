namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Resultado de una consulta del admin de la tienda: el código, el mensaje cuando falla y el valor.
/// </summary>
public sealed class ServiceResult<T>
{
    public ServiceResponseCode Code { get; set; }
    public string? Message { get; set; }
    public T? Result { get; set; }
}
