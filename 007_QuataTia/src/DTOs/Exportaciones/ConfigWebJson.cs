using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Exportaciones;

/// <summary>
/// Opciones de serialización de la configuración web.
///
/// Una sola fuente para leerla y escribirla, así el formato no se le escapa a nadie.
/// </summary>
public static class ConfigWebJson
{
    /// <summary>
    /// One shared instance: camelCase on write, names matched on read regardless of case, and nulls
    /// left out so older rows still read the same.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Null si no se pudo leer — falte, venga vacío o sea inválido.</summary>
    public static T? Leer<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // A JSON "null" also gives null here, just like an empty or invalid text.
            return JsonSerializer.Deserialize<T>(json, Opciones);
        }
        catch (JsonException)
        {
            // Una fila mala se lee como si no tuviera configuración.
            return null;
        }
    }

    /// <summary>Null si no hay nada que guardar, para no escribir basura.</summary>
    public static string? Escribir<T>(T? valor) where T : class
    {
        if (valor is null)
        {
            return null;
        }

        // Since nulls are skipped, an object with every property null serialises as "{}" and is
        // treated as nothing to save.
        string json = JsonSerializer.Serialize(valor, Opciones);

        return json is "{}" or "null" ? null : json;
    }
}
