/*
 * Maps ARCHIVOSIMP, the files used by the import module, keyed by NUMERO. It records each file's
 * format (EXCEL or CSV), its path, and how many leading rows are header lines or are skipped.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ARCHIVOSIMP")]
[Descripcion("Son los archivos usados en el modulo de importaciones del sistema.")]
[ClavePrimaria("PK_ARCHIVOSIMP")]
public class ArchivosimpModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [Required]
    [MaxLength(50)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

    [Required]
    [MaxLength(20)]
    [Display(Name = "Tipo")]
    [Column("TIPO")]
    [Descripcion(@"DES:EXCEL,CSV")]
    public string Tipo { get; set; }

    /// <summary>
    /// This is a short flag for whether the file has a header; its Defecto is the quoted '0',
    /// unlike the plain 0 used in ARCHIVOS_TRANSAC_TIPOS.
    /// </summary>
    [Required]
    [Display(Name = "Concab")]
    [Column("CONCAB")]
    [Defecto("'0'")]
    [Descripcion(@"DES:Si lleva cabecera")]
    public short Concab { get; set; }

    [MaxLength(300)]
    [Display(Name = "Path")]
    [Column("PATH")]
    [Descripcion(@"DES:Ruta al archivo.")]
    public string? Path { get; set; }

    /// <summary>
    /// Filacab counts the header lines and Filacom the rows skipped before reading starts. Both are
    /// nullable, and the class links neither of them to Concab.
    /// </summary>
    [Display(Name = "Filacab")]
    [Column("FILACAB")]
    [Descripcion(@"DES:Cantidad de lineas para cabecera")]
    public int? Filacab { get; set; }

    [Display(Name = "Filacom")]
    [Column("FILACOM")]
    [Descripcion(@"DES:Nro de filas que saltea para comenzar mas abajo.")]
    public int? Filacom { get; set; }

}
