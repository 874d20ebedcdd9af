namespace QuataTia.DTOs.Vitrina;

/// <summary>
/// Un paso del circuito del rubro, con la pieza que lo cambia y la pantalla donde se ve.
/// </summary>
public class VitrinaPasoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Detalle { get; set; }
    public string? Pieza { get; set; }
    public string? SinPieza { get; set; }
    public string? Pantalla { get; set; }
}
