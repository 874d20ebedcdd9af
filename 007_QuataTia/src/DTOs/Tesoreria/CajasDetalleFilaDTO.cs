namespace QuataTia.DTOs.Tesoreria;

public class CajasDetalleFilaDTO
{
    public string ChePro { get; set; } = string.Empty;
    public string Cheque { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public string CtaCte { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Mone1 { get; set; } = string.Empty;
    public string Mone2 { get; set; } = string.Empty;
    public string Otras { get; set; } = string.Empty;
    public string TarCre { get; set; } = string.Empty;
    public string TraFin { get; set; } = string.Empty;
}
