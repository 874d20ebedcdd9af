/*
 * Response model with an Ambiente string and a list of ImpuestosConexionDTO rows.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConexionesDTO : ResponseModelDTO
{
    public string Ambiente { get; set; } = string.Empty;
    public List<ImpuestosConexionDTO> Filas { get; set; } = new();
}
