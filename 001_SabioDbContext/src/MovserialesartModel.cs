/*
 * Maps MOVSERIALESART, which pairs a DET_MOV_ARTICULOS detail row with a SERIALES entry.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("MOVSERIALESART")]
    [Descripcion("Relacion del detalle de articulo de un mov de stock y los nros de serie o lote.")]
    [ClavePrimaria("PK_MOVSERIALESART")]
    [ClaveForanea("FK_MOVSERIALESART_MOVART", "MOVART", "DET_MOV_ARTICULOS", "NUMERO")]
    [ClaveForanea("FK_MOVSERIALESART_NROSER", "NROSER", "SERIALES", "NUMINT")]
    public class MovserialesartModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Movart")]
        [Column("MOVART")]
        [IsForeignKey(Tabla = "DET_MOV_ARTICULOS", Campo = "NUMERO")]
        public int Movart { get; set; }

        /// <summary>
        /// Movart and Nroser together form the key, so one detail row can carry many serials and a
        /// serial can sit on many rows, but each pair appears only once. Neither key declares
        /// AlBorrar.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nroser")]
        [Column("NROSER")]
        [IsForeignKey(Tabla = "SERIALES", Campo = "NUMINT")]
        public int Nroser { get; set; }
    }
}
