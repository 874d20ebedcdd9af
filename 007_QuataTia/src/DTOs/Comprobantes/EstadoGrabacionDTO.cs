using System.Text.Json;

namespace QuataTia.DTOs.Comprobantes;

// Estado de una grabacion idempotente consultada por su clave; Resultado es lo que devolvio la grabacion, si termino
public class EstadoGrabacionDTO
{
    public string Estado { get; set; } = string.Empty;
    public JsonElement? Resultado { get; set; }
}
