namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// El uso de IA de toda la empresa en un mes: el cupo, el uso por día y quién usó cuánto.
/// </summary>
public sealed class AgentUsoEmpresaDTO
{
    /// <summary>yyyy-MM.</summary>
    public string Mes { get; set; } = string.Empty;

    public DateTime SeRenueva { get; set; }

    public AgentUsoMedidaDTO Cupo { get; set; }

    public bool TopePorUsuario { get; set; }

    public int Consultas { get; set; }

    public int UsuariosActivos { get; set; }

    /// <summary>Cada día del mes contra el más usado (0 a 1).</summary>
    public List<double> PorDia { get; set; } = new();

    public bool VeDolares { get; set; }

    public List<AgentUsoUsuarioDTO> Usuarios { get; set; } = new();
}
