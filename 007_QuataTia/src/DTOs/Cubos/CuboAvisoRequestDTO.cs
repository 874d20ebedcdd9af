/*
 * Request carrying a pivot query, an optional title and a URL; Consulta starts null.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboAvisoRequestDTO
{
    public PivotConsultaRequestDTO Consulta { get; set; }
    public string? Titulo { get; set; }
    public string Url { get; set; } = string.Empty;
}
