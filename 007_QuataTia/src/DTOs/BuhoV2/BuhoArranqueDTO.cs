using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

public class BuhoArranqueDTO : ResponseModelDTO
{
    /// <summary>Las empresas (conexiones) que la app puede mostrar al entrar.</summary>
    public List<EmpresaBuhoDTO> Conexiones { get; set; } = new();
}
