/*
 * Carries the filter and paging criteria for a log query; the text filters default to empty
 * strings, while Desde, Hasta, Nivel and RangeSeconds are nullable, so each can be left unset
 * independently.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLogFiltroDTO
{
    public string Cliente { get; set; } = string.Empty;
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    /// <summary>
    /// Limit and Offset default to 0 and no range is enforced here, so any bounds on them lie with
    /// the code that reads the filter.
    /// </summary>
    public int Limit { get; set; }
    public CrmLogNivel? Nivel { get; set; }
    public int Offset { get; set; }
    public string Producto { get; set; } = string.Empty;
    /// <summary>
    /// RangeSeconds sits beside Desde and Hasta with no rule in this class tying them together, so
    /// a caller can send either, both or neither.
    /// </summary>
    public int? RangeSeconds { get; set; }
    public bool SoloProblemas { get; set; }
    public string Texto { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
}
