using System.Text.Json;
using System.Text.Json.Serialization;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Las opciones del campo JSON de la automatización: al leer, mayúsculas y minúsculas indiferentes, y los
/// enumerados como texto.
/// </summary>
public static class AutomatizacionJson
{
    private static readonly JsonSerializerOptions Opciones = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Lee el JSON; ante un JSON vacío o ilegible devuelve null (el que llama decide qué hacer).
    /// </summary>
    public static T? Leer<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // A JSON that parses but doesn't match T throws JsonException and also comes back as null;
        // other exception types still propagate.
        try { return JsonSerializer.Deserialize<T>(json, Opciones); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Writes with the default options, so property names keep their case and enums come out as
    /// numbers, unlike what Leer accepts.
    /// </summary>
    public static string Escribir<T>(T valor) => JsonSerializer.Serialize(valor);

    /// <summary>
    /// La automatización que representa el "envío al guardar" de un cubo: parte del JSON del envío y
    /// fija la plantilla CUBO, el diseño y si está activo.
    /// </summary>
    public static AutomatizacionConfigDTO DeEnvioCubo(CuboEnvioConfigDTO envio, int diseno)
    {
        // Round-trips the send settings through JSON so the shared properties land in a new
        // automation object; if that read fails, it starts from an empty one.
        var configDTO = Leer<AutomatizacionConfigDTO>(JsonSerializer.Serialize(envio)) ?? new AutomatizacionConfigDTO();
        configDTO.Plantilla = "CUBO";
        configDTO.Diseno = diseno;
        ((CuboEnvioConfigDTO)configDTO).Activo = envio.Activo;
        return configDTO;
    }
}
