namespace QuataTia.DTOs.CobrosPagos;

public class ProvisorioListItemDTO
{
    public decimal CantImagenes { get; set; }
    public string Compro { get; set; } = string.Empty;
    public DateTime FecCar { get; set; }
    public int Id { get; set; }
    public string ImpTot { get; set; } = string.Empty;
    public string MediosResumen { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public string ObsolmedornResumen { get; set; } = string.Empty;
    public int Vendedor { get; set; }
    public string VendedorNombre { get; set; } = string.Empty;
}
