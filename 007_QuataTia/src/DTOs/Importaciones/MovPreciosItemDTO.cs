/*
 * One row of a movement list: Fecha with a separate Hora string, Usuario, the affected Campo,
 * Cantidad, Estado, optional Proveedor, Archivo and Rubro, and the Suben and Bajan counts.
 */
namespace QuataTia.DTOs.Importaciones;

public class MovPreciosItemDTO
{
    public int Numero { get; set; }
    public DateTime Fecha { get; set; }
    public string Hora { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public string? Proveedor { get; set; }
    public string Campo { get; set; } = string.Empty;
    public int Cantidad { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string? Archivo { get; set; }
    /// <summary>
    /// PuedeRevertir and EsReversion are plain flags. Revierte and Revertido are nullable ints,
    /// null when unset, and nothing here keeps these four consistent with each other.
    /// </summary>
    public bool PuedeRevertir { get; set; }
    public bool EsReversion { get; set; }
    public int? Revierte { get; set; }
    public int? Revertido { get; set; }
    public string? Rubro { get; set; }
    public int Suben { get; set; }
    public int Bajan { get; set; }
}
