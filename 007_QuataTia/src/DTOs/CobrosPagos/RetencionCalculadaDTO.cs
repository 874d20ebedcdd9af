namespace QuataTia.DTOs.CobrosPagos;

public class RetencionCalculadaDTO
{
    public string Comprobante { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public decimal Total { get; set; }
}
