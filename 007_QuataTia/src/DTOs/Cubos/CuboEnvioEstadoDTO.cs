namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Cómo quedó el último envío programado: el turno que se intentó, cuántas veces y con qué
/// resultado. Se guarda como JSON junto a la configuración del envío.
/// </summary>
public class CuboEnvioEstadoDTO
{
    public string Turno { get; set; } = string.Empty;
    public int Intentos { get; set; }
    public bool Ok { get; set; }
    public string? Resultado { get; set; }
    public DateTime? UltimoIntento { get; set; }
    public DateTime? UltimoEnvio { get; set; }
}
