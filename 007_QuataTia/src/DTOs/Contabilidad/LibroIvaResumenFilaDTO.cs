/*
 * Describes one IVA summary row: a Concepto with Rei, Mono, Exe, Cfi, Nca, Cex and Otro columns
 * and a SubTotal. All are strings, so any arithmetic needs parsing first.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaResumenFilaDTO
{
    public string Cex { get; set; } = string.Empty;
    public string Cfi { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public string Exe { get; set; } = string.Empty;
    public string Mono { get; set; } = string.Empty;
    public string Nca { get; set; } = string.Empty;
    public string Otro { get; set; } = string.Empty;
    public string Rei { get; set; } = string.Empty;
    public string SubTotal { get; set; } = string.Empty;
}
