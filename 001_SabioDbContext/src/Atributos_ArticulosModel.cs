/*
 * Maps one row of ATRIBUTOS_ARTICULOS, which holds the value one article has for one attribute.
 * The row is keyed by the pair of article code and attribute number, and each of those columns
 * points to its master table. A row can carry free text in Valor, a combo choice number in Opcion,
 * or both. Baja marks a value as withdrawn while the row stays in place.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("ATRIBUTOS_ARTICULOS")]
    [Descripcion("Esta tabla recibe los valores de cada uno de los atributos de cada articulo.")]
    [ClavePrimaria("PK_ATRIBUTOS_ARTICULOS")]
    [ClaveForanea("FK_ATRIBUTOS_ARTICULOS_ATRIBUTO", "ATRIBUTO", "ATRIBUTOS", "NUMERO")]
    [ClaveForanea("FK_ATRIBUTOS_ARTICULOS_CODART", "CODART", "ARTICULOS", "CODIGO")]
    public class Atributos_ArticulosModel
    {
        /// <summary>
        /// Codart and Atributo together form the primary key, so an article holds at most one row
        /// per attribute.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Codart { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Atributo")]
        [Column("ATRIBUTO")]
        [IsForeignKey(Tabla = "ATRIBUTOS", Campo = "NUMERO")]
        public int Atributo { get; set; }

        [MaxLength(4096)]
        [Display(Name = "Valor")]
        [Column("VALOR")]
        [Descripcion("DES:Aca va el valor del atributo.")]
        public string? Valor { get; set; }

        [Display(Name = "Opcion")]
        [Column("OPCION")]
        [Descripcion("DES:Aca va el numero de opcion del combo de opciones cuando el control del atributo es un combo.")]
        public int? Opcion { get; set; }

        /// <summary>
        /// Valor dado de baja: no alimenta las sugerencias de la hoja de atributos.
        /// </summary>
        [Display(Name = "Baja")]
        [Column("BAJA")]
        public bool Baja { get; set; }

    }
}
