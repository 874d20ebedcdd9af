using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Las sesiones sandbox del proveedor.
/// </summary>
public class ZernioSandboxSesionesRespuestaDTO
{
    /// <summary>
    /// Empty when the provider has no sandbox sessions for the account.
    /// </summary>
    [JsonPropertyName("sessions")]
    public List<ZernioSandboxSesionDTO> Sessions { get; set; } = new();
}

/// <summary>
/// Respuesta al arrancar la sesión con el teléfono que se le manda.
/// </summary>
public class ZernioSandboxSesionRespuestaDTO
{
    /// <summary>
    /// Null if the provider did not create a session, so check it before reading.
    /// </summary>
    [JsonPropertyName("session")]
    public ZernioSandboxSesionDTO? Session { get; set; }
}
