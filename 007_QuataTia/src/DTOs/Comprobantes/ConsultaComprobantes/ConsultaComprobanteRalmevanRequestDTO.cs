namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteRalmevanRequestDTO
{
    public string Asient { get; set; } = string.Empty;
    public long NroDireccion { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
