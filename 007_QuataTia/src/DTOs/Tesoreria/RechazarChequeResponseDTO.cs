using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class RechazarChequeResponseDTO : ResponseModelDTO
{
    public int AsientoCom { get; set; }
    public int AsientoVta { get; set; }
    public int NroComCom { get; set; }
    public int NroComVta { get; set; }
}
