/*
 * Extends ResponseModelDTO with two string-keyed maps, Empresa and Usuario, both starting empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Escritorio;

public class EscritorioSesionResponse : ResponseModelDTO
{
    public Dictionary<string, object?> Empresa { get; set; } = new();
    public Dictionary<string, object?> Usuario { get; set; } = new();
}
