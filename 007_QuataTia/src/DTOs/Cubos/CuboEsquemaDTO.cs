namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Lo que el explorador de cubos necesita para que una sola grilla sirva a cualquier
/// cubo: qué campos del origen poner en el panel y qué medidas calcular, sin hardcodear un cubo.
/// </summary>
public class CuboEsquemaDTO
{
    /// <summary>
    /// Fields that can go on the panel, separate from the measures that can be computed.
    /// </summary>
    public List<CuboCampoDTO> Campos { get; set; } = [];
    public List<CuboMedidaDTO> Medidas { get; set; } = [];
}
