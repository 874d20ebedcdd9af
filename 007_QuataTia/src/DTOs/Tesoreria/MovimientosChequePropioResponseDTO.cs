/*
 * Movements of one own check, given as MovimientoChequeDTO items.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class MovimientosChequePropioResponseDTO : ResponseModelDTO
{
    public List<MovimientoChequeDTO> Items { get; set; } = new();
}
