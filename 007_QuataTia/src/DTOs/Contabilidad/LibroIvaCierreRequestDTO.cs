namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaCierreRequestDTO
{
    public DateTime FechaDesde { get; set; }
    public string HojaInicial { get; set; } = string.Empty;
    public byte Paginas { get; set; }
}
