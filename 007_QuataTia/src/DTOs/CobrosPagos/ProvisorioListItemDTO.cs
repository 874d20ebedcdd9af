/*
 * List row for one provisional record with Id, Compro, load date, total, currency, seller number
 * and name, an image count, and text summaries of the means and of Obsolmedorn; CantImagenes is a
 * stored count, not derived from a list here.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ProvisorioListItemDTO
{
    public int CantImagenes { get; set; }
    public string Compro { get; set; } = string.Empty;
    public DateTime FecCar { get; set; }
    public int Id { get; set; }
    public decimal ImpTot { get; set; }
    public string MediosResumen { get; set; } = string.Empty;
    public short Moneda { get; set; }
    public string ObsolmedornResumen { get; set; } = string.Empty;
    public int Vendedor { get; set; }
    public string VendedorNombre { get; set; } = string.Empty;
}
