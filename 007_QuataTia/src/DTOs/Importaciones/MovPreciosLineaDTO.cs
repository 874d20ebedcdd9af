/*
 * One changed line for an Articulo and a Campo. Antes and Despues are nullable decimals, so either
 * can be null when there is no value.
 */
namespace QuataTia.DTOs.Importaciones;

public class MovPreciosLineaDTO
{
    public string Articulo { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public string Campo { get; set; } = string.Empty;
    public decimal? Antes { get; set; }
    public decimal? Despues { get; set; }
}
