namespace QuataTia.DTOs.Comprobantes.Trazabilidad;

public class TrazaRenglonDTO
{
    public decimal Cantidad { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public List<TrazaRenglonDestinoDTO> Destinos { get; set; } = new();
    public int Id { get; set; }
    public int Orden { get; set; }
    public decimal? Precio { get; set; }

    /// <summary>A line nothing continued: no delivery or invoice points at it.</summary>
    public bool SinContinuar => Destinos.Count == 0;
}
