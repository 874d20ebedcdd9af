/*
 * Detail of one stored provisional record with its Id, Compro, Ctacte, Estado, load date, total,
 * currency, seller, images and the draft snapshot in Datos; Datos has no initializer and is null
 * until set.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ProvisorioDetalleDTO
{
    public string Compro { get; set; } = string.Empty;
    public int Ctacte { get; set; }
    public CobPagDraftSnapshot Datos { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime FecCar { get; set; }
    public int Id { get; set; }
    public List<ImagenAdjuntaDTO> Imagenes { get; set; } = new();
    public decimal ImpTot { get; set; }
    public short Moneda { get; set; }
    public int Vendedor { get; set; }
}
