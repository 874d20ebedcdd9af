/*
 * Setup values for the scale screen: the CodCompro and CodOcc codes, a default loading place, a
 * ticket number and a use case code.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class BalanzaConfigResponse : ResponseModelDTO
{
    public string CodCompro { get; set; } = string.Empty;
    public string CodOcc { get; set; } = string.Empty;
    public short LugarCargaDef { get; set; }
    public int NroTicket { get; set; }
    public string UseCase { get; set; } = string.Empty;
}
