/*
 * Maps ARCHIVOS_TRANSAC, rows keyed by NUMINT that hold a file's content, name, CUIT and
 * configuration. Each row is typed through TIPO, which must reference
 * ARCHIVOS_TRANSAC_TIPOS.NUMINT, and ARCHIVOS_TRANSAC_LOGS rows point back to it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ARCHIVOS_TRANSAC")]
[ClavePrimaria("PK_ARCHIVOS_TRANSAC")]
[ClaveForanea("FK_ARCHIVOS_TRANSAC_TIPO", "TIPO", "ARCHIVOS_TRANSAC_TIPOS", "NUMINT")]
public class Archivos_TransacModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    /// <summary>
    /// This allows 13 characters, two more than the 11 of ALICUOTASPER.CUIT.
    /// </summary>
    [Required]
    [MaxLength(13)]
    [Display(Name = "Cuit")]
    [Column("CUIT")]
    public string Cuit { get; set; }

    [Required]
    [Display(Name = "Tipo")]
    [Column("TIPO")]
    [IsForeignKey(Tabla = "ARCHIVOS_TRANSAC_TIPOS", Campo = "NUMINT")]
    public int Tipo { get; set; }

    /// <summary>
    /// MaxLength is int.MaxValue, so validation sets no practical limit on this optional column;
    /// CONFIG below is declared the same way.
    /// </summary>
    [MaxLength(2147483647)]
    [Display(Name = "Archiv")]
    [Column("ARCHIV")]
    public string? Archiv { get; set; }

    [Required]
    [MaxLength(200)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

    [MaxLength(100)]
    [Display(Name = "Tarea")]
    [Column("TAREA")]
    public string? Tarea { get; set; }

    [MaxLength(100)]
    [Display(Name = "Valpk")]
    [Column("VALPK")]
    public string? Valpk { get; set; }

    [MaxLength(2147483647)]
    [Display(Name = "Config")]
    [Column("CONFIG")]
    public string? Config { get; set; }

}
