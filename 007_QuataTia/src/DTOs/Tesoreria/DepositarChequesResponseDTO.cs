/*
 * Deposit result that adds the created entry number to ResponseModelDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class DepositarChequesResponseDTO : ResponseModelDTO
{
    public int NumeroAsiento { get; set; }
}
