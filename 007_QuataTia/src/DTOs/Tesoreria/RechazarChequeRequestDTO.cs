/*
 * Rejection of a check by Numint, carrying codes, numbers and expense details for both a purchase
 * document and a sales document.
 */
using QuataTia.DTOs.ComprobantesCon;

namespace QuataTia.DTOs.Tesoreria;

public class RechazarChequeRequestDTO
{
    public bool CargarComproCom { get; set; }
    public string? CodigoArticuloRechazo { get; set; }
    public string? CodigoComproCom { get; set; }
    public string? CodigoComproVta { get; set; }
    /// <summary>
    /// GastoCom and GastoVta have no initializer, so they are null until set.
    /// </summary>
    public RechazoGastoDTO GastoCom { get; set; }
    public RechazoGastoDTO GastoVta { get; set; }
    public string NroComCom { get; set; } = string.Empty;
    public string NroComVta { get; set; } = string.Empty;
    public int Numint { get; set; }
}
