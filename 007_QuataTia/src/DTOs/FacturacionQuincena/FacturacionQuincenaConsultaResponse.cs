/*
 * Extends ResponseModelDTO with the Grupos list of FacturacionQuincenaGrupoDTO, which starts
 * empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaConsultaResponse : ResponseModelDTO
{
    public List<FacturacionQuincenaGrupoDTO> Grupos { get; set; } = new();
}
