namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteAsientoLineaDTO
{
    public int Cuenta { get; set; }
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
