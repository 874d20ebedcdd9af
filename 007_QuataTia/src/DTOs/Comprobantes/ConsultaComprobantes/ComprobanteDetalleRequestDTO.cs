namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteDetalleRequestDTO
{
    public string Aplica { get; set; } = string.Empty;
    public int Asient { get; set; }
    public string Ctacte { get; set; } = string.Empty;
    public int EjercicioId { get; set; }
    public DateTime FecharegistracionHastaEti { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public string Tipcom { get; set; } = string.Empty;
}
