/*
 * Response model with the Filas rows, a Total, and Totales as ImpuestosRegimenTotalDTO entries,
 * each set on its own.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosSufridasDTO : ResponseModelDTO
{
    public List<ImpuestosSufridaFilaDTO> Filas { get; set; } = new();
    public decimal Total { get; set; }
    public List<ImpuestosRegimenTotalDTO> Totales { get; set; } = new();
}
