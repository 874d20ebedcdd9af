/*
 * Maps MARCA rows keyed by NUMERO, with an index named IDX_MARCA_NOMBRE on NOMBRE declared at
 * class level.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("MARCA")]
[Descripcion("Maestro de Marcas del sistema.")]
[ClavePrimaria("PK_MARCA")]
[Indice("IDX_MARCA_NOMBRE", "NOMBRE")]
public class MarcaModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Número")][Column("NUMERO")]
    public int Numero { get; set; }

    [MaxLength(40)][Display(Name="Nombre")][Column("NOMBRE")]
    public string? Nombre { get; set; }

    [MaxLength(250)][Display(Name="Observación")][Column("OBSERV")]
    public string? Observ { get; set; }

    /// <summary>
    /// Defecto gives 1 for VTAWEB and 0 for NIVEL_DESTACADO. Both properties are nullable, so an
    /// instance built in code holds null for them unless they are assigned.
    /// </summary>
    [Display(Name="Apto web")][Descripcion("TIP:boolean\nLBL:Apto web")][Defecto("1")][Column("VTAWEB")]
    public bool? Vtaweb { get; set; }

    [Display(Name="Nivel Destacado")][Descripcion("LBL:Nivel Destacado")][Defecto("0")][Column("NIVEL_DESTACADO")]
    public int? Nivel_Destacado { get; set; }

    /// <summary>
    /// A nullable int with no foreign key declared for it.
    /// </summary>
    [Display(Name="Imagen")][Column("IMAGEN")]
    public int? Imagen { get; set; }
}
