namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Una medida disponible en un cubo: la medida del pivot con su nombre y su formato.
/// </summary>
public class CuboMedidaDTO : PivotMedidaDTO
{
    /// <summary>
    /// Name shown for the measure in this cube; brackets in a formula use names like this.
    /// </summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// Código de formato numérico; N2 por defecto.
    /// </summary>
    public string Formato { get; set; } = "N2";
}
