/*
 * Maps INTELLIREPORT rows, each keyed by a short NUMINT and holding a required USUARI number, an
 * optional creation date, a description of up to 40 characters and the REPORT text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("INTELLIREPORT")]
[ClavePrimaria("PK_INTELLIREPORT")]
public class IntellireportModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Nro.Interno")][Column("NUMINT")]
    public short Numint { get; set; }

    [Required][Display(Name="Usuari")][Column("USUARI")]
    public short Usuari { get; set; }

    [Display(Name="F.Alta")][Column("FECALT")]
    public DateTime? Fecalt { get; set; }

    [MaxLength(40)][Display(Name="Descripción")][Column("DESCRI")]
    public string? Descri { get; set; }

    /// <summary>
    /// A MaxLength of Int32.MaxValue places no practical limit on the REPORT text.
    /// </summary>
    [MaxLength(Int32.MaxValue)][Display(Name="Report")][Column("REPORT")]
    public string? Report { get; set; }
}
