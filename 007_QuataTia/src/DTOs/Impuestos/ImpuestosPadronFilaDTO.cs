namespace QuataTia.DTOs.Impuestos;

public class ImpuestosPadronFilaDTO
{
    public DateTime Desde { get; set; }
    public string Filas { get; set; } = string.Empty;
    public DateTime Hasta { get; set; }
    public string Impuesto { get; set; } = string.Empty;
    public string Jurisd { get; set; } = string.Empty;
    public string Publicado { get; set; } = string.Empty;
}
