namespace QuataTia.DTOs.Impresion;

/// <summary>Pedido de impresión de un reporte de la sesión: formato, filtros y si se saltea la caché.</summary>
public class ImpresionSesionRequestDTO
{
    public string Formato { get; set; } = "pdf";
    public Dictionary<string, object?> Filtros { get; set; } = new();
    public bool SinCache { get; set; }
}
