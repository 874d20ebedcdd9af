/*
 * Rejection result with nullable entry and document numbers for both the purchase side and the
 * sales side.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class RechazarChequeResponseDTO : ResponseModelDTO
{
    public int? AsientoCom { get; set; }
    public int? AsientoVta { get; set; }
    public string? NroComCom { get; set; }
    public string? NroComVta { get; set; }
}
