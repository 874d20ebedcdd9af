namespace QuataTia.DTOs.CobrosPagos;

public class ProvisorioDetalleDTO
{
    public string Compro { get; set; } = string.Empty;
    public string Ctacte { get; set; } = string.Empty;
    public CobPagDraftSnapshot Datos { get; set; }
    public bool Estado { get; set; }
    public DateTime FecCar { get; set; }
    public int Id { get; set; }
    public string Imagenes { get; set; } = string.Empty;
    public string ImpTot { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public int Vendedor { get; set; }
}
