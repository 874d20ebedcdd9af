namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteDetalleDTO
{
    public ConsultaComprobantesItemDTO Cabecera { get; set; }
    public List<object> Renglones { get; set; } = new();
}
