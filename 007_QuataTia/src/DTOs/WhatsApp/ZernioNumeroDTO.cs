/*
 * Reads a single JSON key, cuentaSocial, into a nullable string.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioNumeroDTO
{
    [JsonPropertyName("cuentaSocial")]
    public string? CuentaSocial { get; set; }
}
