namespace QuataTia.DTOs.Balanza;

/// <summary>Renglón de la obra por artículo: facturado, remitado y acreditado.</summary>
public class EntregaObraRenglonDTO
{
    public string Codart { get; set; } = string.Empty;
    public decimal Facturado { get; set; }
    public decimal Remitado { get; set; }
    public decimal Acreditado { get; set; }
}
