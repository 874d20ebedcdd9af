/*
 * Reads the subscription validation reply through camelCase JSON keys; DiasDePrueba is nullable,
 * so a missing or null value stays null rather than zero.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Suscripcion;

public class ValidarSuscripcionResponseDto
{
    [JsonPropertyName("testing")]
    public bool Testing { get; set; }

    [JsonPropertyName("diasDePrueba")]
    public int? DiasDePrueba { get; set; }
     
    [JsonPropertyName("estadoSuscripcion")]
    public string EstadoSuscripcion {get; set;} = string.Empty;

    [JsonPropertyName("estadoComercial")]
    public string EstadoComercial {get; set;} = string.Empty;
}
