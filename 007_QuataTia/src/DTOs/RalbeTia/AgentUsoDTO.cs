namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// El tablero propio de uso de IA de un mes: el cupo del usuario, el de la empresa y el uso por día.
/// </summary>
public sealed class AgentUsoDTO
{
    /// <summary>yyyy-MM.</summary>
    public string Mes { get; set; } = string.Empty;

    public DateTime SeRenueva { get; set; }

    public AgentUsoMedidaDTO Tuyo { get; set; }

    public AgentUsoMedidaDTO Empresa { get; set; }

    public int Consultas { get; set; }

    public int ConsultasMail { get; set; }

    /// <summary>Cada día del mes contra el más usado (0 a 1).</summary>
    public List<double> PorDia { get; set; } = new();

    public bool Agotado { get; set; }

    public bool SinTope { get; set; }

    public bool PuedeVerEmpresa { get; set; }

    /// <summary>Solo para quien ve los dólares.</summary>
    public decimal? Usd { get; set; }

    public string Aviso { get; set; }
}
