/*
 * Maps the ZONAS_TV table to an entity keyed by the int Numero under the primary-key name
 * PK_ZONA_TV; unlike ZonasModel, Nombre is optional here, up to 100 characters, and Conaud may be
 * null.
 */
#nullable disable
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Modelo que representa los datos de la tabla Zonas_Tv.
/// </summary>
[Table("ZONAS_TV")]
[Descripcion("Maestro de zonas de TV del modulo totems.")]
[ClavePrimaria("PK_ZONA_TV")]
public class Zonas_TvModel
{
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    [IsPrimaryKey]
    public int Numero { get; set; }

    [MaxLength(100)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

    [Display(Name = "Conaud")]
    [Column("CONAUD")]
    public short? Conaud { get; set; }
}
