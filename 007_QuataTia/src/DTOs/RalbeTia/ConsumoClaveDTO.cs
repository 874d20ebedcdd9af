namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// One Anthropic API key of a space: its name, the visible hint and its state.
/// </summary>
public class ConsumoClaveDTO
{
    public string Id { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    /// <summary>The key's visible hint (its last characters).</summary>
    public string Pista { get; set; } = string.Empty;

    /// <summary>active, inactive or archived.</summary>
    public string Estado { get; set; } = string.Empty;

    public DateTime Creada { get; set; }

    /// <summary>Dollars spent through this key in the period, as registered by this server.</summary>
    public decimal Costo { get; set; }
}
