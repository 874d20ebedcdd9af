using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class RetencionesLookupsDTO : ResponseModelDTO
{
    public string Organismos { get; set; } = string.Empty;
    public string Tipos { get; set; } = string.Empty;
}
