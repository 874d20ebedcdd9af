/*
 * Summary row per provisional record with client and seller data and, for each kind of entry
 * (cheques, cash, retentions, transfers), both a count and a total. ImpTot is held beside the four
 * category totals and is not computed from them here, so TotalCheques 100 and TotalEfectivo 50
 * show ImpTot 150 only if the producer sets it that way.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ProvisorioResumenItemDTO
{
    public int CantCheques { get; set; }
    public int CantEfectivo { get; set; }
    public int CantImagenes { get; set; }
    public int CantRetenciones { get; set; }
    public int CantTransferencias { get; set; }
    public string ClienteNombre { get; set; } = string.Empty;
    public int ClienteNumint { get; set; }
    public string Compro { get; set; } = string.Empty;
    public DateTime FecCar { get; set; }
    public int Id { get; set; }
    public decimal ImpTot { get; set; }
    public short Moneda { get; set; }
    public string Obsolmedorn { get; set; } = string.Empty;
    public decimal TotalCheques { get; set; }
    public decimal TotalEfectivo { get; set; }
    public decimal TotalRetenciones { get; set; }
    public decimal TotalTransferencias { get; set; }
    public int Vendedor { get; set; }
    public string VendedorNombre { get; set; } = string.Empty;
}
