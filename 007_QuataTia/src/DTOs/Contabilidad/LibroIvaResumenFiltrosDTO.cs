namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaResumenFiltrosDTO
{
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public bool Sumarizado { get; set; }
    public string VCompro { get; set; } = string.Empty;
}
