namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaGrabarResponse
{
    public string Confirmacion { get; set; } = string.Empty;
    public string ContraComprobante { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public int Nrocom { get; set; }
    public int NumeroAsiento { get; set; }
    public bool ResultadoIncierto { get; set; }
    public decimal Total { get; set; }
}
