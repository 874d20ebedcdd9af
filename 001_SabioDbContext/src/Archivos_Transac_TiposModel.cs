/*
 * Maps ARCHIVOS_TRANSAC_TIPOS, the named types that ARCHIVOS_TRANSAC.TIPO references, each with a
 * required Export flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ARCHIVOS_TRANSAC_TIPOS")]
[ClavePrimaria("PK_ARCHIVOS_TRANSAC_TIPOS")]
public class Archivos_Transac_TiposModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Required]
    [MaxLength(100)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

    /// <summary>
    /// This is a bool tagged TIP:BOOLEAN, with a Defecto of the plain 0.
    /// </summary>
    [Required]
    [Display(Name = "Export")]
    [Column("EXPORT")]
    [Defecto("0")]
    [Descripcion("TIP:BOOLEAN")]
    public bool Export { get; set; }

}
