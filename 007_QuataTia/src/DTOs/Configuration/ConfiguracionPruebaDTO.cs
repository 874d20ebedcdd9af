/*
 * Reports a result for one Clave: an Ok flag and a Texto, both empty or false by default.
 */
namespace QuataTia.DTOs.Configuration;

public class ConfiguracionPruebaDTO
{
    public string Clave { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string Texto { get; set; } = string.Empty;
}
