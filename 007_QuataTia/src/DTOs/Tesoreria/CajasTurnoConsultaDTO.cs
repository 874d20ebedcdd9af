/*
 * A list of cash turns extending ResponseModelDTO, with the names of both currencies.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasTurnoConsultaDTO : ResponseModelDTO
{
    public List<CajasTurnoFilaDTO> Filas { get; set; } = new();
    public string NombreMoneda1 { get; set; } = string.Empty;
    public string NombreMoneda2 { get; set; } = string.Empty;
}
