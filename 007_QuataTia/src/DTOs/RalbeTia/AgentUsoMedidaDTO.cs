namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Lo usado contra un tope: porcentaje entero (hasta 100) y, para quien ve dólares, los importes.
/// </summary>
public sealed class AgentUsoMedidaDTO
{
    public int Porcentaje { get; set; }

    /// <summary>Solo para quien ve los dólares.</summary>
    public decimal? Usd { get; set; }

    /// <summary>Solo para quien ve los dólares.</summary>
    public decimal? TopeUsd { get; set; }
}
