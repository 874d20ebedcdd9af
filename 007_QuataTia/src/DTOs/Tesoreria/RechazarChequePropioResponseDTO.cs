/*
 * Rejection result with optional entry and document numbers for the purchase document.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class RechazarChequePropioResponseDTO : ResponseModelDTO
{
    public int? AsientoCom { get; set; }
    public string? NroComCom { get; set; }
}
