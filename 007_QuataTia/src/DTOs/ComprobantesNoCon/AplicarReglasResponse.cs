/*
 * Returns LineaCarritoConArticuloDTO lines with header values. Chofer, Fecven, NroDespacho,
 * StrdesGeneral, Transporte and Vehiculo are nullable, so null stays distinct from zero or empty.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class AplicarReglasResponse
{
    public short? Chofer { get; set; }
    public short Deposito { get; set; }
    public decimal DescuentoGeneralPorcentaje { get; set; }
    public string Error { get; set; } = string.Empty;
    public DateTime? Fecven { get; set; }
    public List<LineaCarritoConArticuloDTO> Lineas { get; set; } = new();
    public string? NroDespacho { get; set; }
    public string ObsolmedornPrefijo { get; set; } = string.Empty;
    public string? StrdesGeneral { get; set; }
    /// <summary>
    /// Success starts true, so a response built without touching it reports success; a failure path
    /// has to set it to false and fill Error itself.
    /// </summary>
    public bool Success { get; set; } = true;
    public int? Transporte { get; set; }
    public short? Vehiculo { get; set; }
    public short Vendedor { get; set; }
}
