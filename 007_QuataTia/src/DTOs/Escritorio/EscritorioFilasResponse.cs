/*
 * Extends ResponseModelDTO with Filas, where each row is a string-keyed map whose values may be
 * null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Escritorio;

public class EscritorioFilasResponse : ResponseModelDTO
{
    public List<Dictionary<string, object?>> Filas { get; set; } = new();
}
