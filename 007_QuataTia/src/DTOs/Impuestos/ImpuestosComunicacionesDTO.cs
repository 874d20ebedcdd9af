/*
 * Response model with a Disponible flag, an Aviso text and a list of ImpuestosComunicacionDTO
 * rows.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosComunicacionesDTO : ResponseModelDTO
{
    public string Aviso { get; set; } = string.Empty;
    public bool Disponible { get; set; }
    public List<ImpuestosComunicacionDTO> Filas { get; set; } = new();
}
