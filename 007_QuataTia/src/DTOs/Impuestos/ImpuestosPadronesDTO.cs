/*
 * Response model with an ArbaConectado flag, padron rows in Filas, and Importaciones given as
 * option items.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosPadronesDTO : ResponseModelDTO
{
    public bool ArbaConectado { get; set; }
    public List<ImpuestosPadronFilaDTO> Filas { get; set; } = new();
    public List<ImpuestosOpcionDTO> Importaciones { get; set; } = new();
}
