/*
 * Describes one section by Clave, with Descripcion, a Cantidad and the flags EsDeIa, EsEmpresa and
 * EsPlayground. Alias and Etiqueta start null, while the other strings start empty.
 */
namespace QuataTia.DTOs.Configuration;

public class ConfiguracionSeccionDTO
{
    public string? Alias { get; set; }
    public int Cantidad { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public bool EsDeIa { get; set; }
    public bool EsEmpresa { get; set; }
    public bool EsPlayground { get; set; }
    public string? Etiqueta { get; set; }
}
