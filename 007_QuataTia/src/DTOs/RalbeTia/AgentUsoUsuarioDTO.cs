namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Una fila del uso de la empresa: cuánto usó un usuario y cuánto de su tope lleva.
/// </summary>
public sealed class AgentUsoUsuarioDTO
{
    public string Usuario { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public int Consultas { get; set; }

    /// <summary>Su parte del total de la empresa (0 a 1).</summary>
    public double Participacion { get; set; }

    public int? PorcentajeDeSuTope { get; set; }

    /// <summary>Solo para quien ve los dólares.</summary>
    public decimal? Usd { get; set; }

    public DateTimeOffset? Ultima { get; set; }
}
