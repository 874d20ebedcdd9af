/*
 * Request to collect many entries at once for one turn, with entry numbers, receipt codes,
 * filters, operation, advance payments and a load id.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasCobrarMasivoRequestDTO
{
    public List<int> Asientos { get; set; } = new();
    public string ComproREC { get; set; } = string.Empty;
    public string ComproREP { get; set; } = string.Empty;
    public CajasFiltrosDTO? Filtros { get; set; }
    /// <summary>
    /// Items is typed as object, so any element shape passes through unchecked by type.
    /// </summary>
    public List<object> Items { get; set; } = new();
    public string LoadID { get; set; } = string.Empty;
    public int NroTurno { get; set; }
    public CajasOperacionDTO? Operacion { get; set; }
    public List<CajasPagoAnticipoDTO> PagosCtaCteAnticipo { get; set; } = new();
}
