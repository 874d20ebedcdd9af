/*
 * Maps one RUBROS row to a plain settable class, with [Column] tying each property to its column
 * and the class attributes declaring the primary key and a CODART foreign key to ARTICULOS.CODIGO
 * with the update rule CASCADE.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es el maestro de Rubros.
    /// </summary>
    [Table("RUBROS")]
    [ClavePrimaria("PK_RUBROS")]
    [ClaveForanea("FK_RUBROS_CODART", "CODART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    public class RubrosModel
    {
        #region =================================================== Properties
        /// <summary>
        /// [Required] on a non-nullable Int16 never fails validation, because an unset value is 0
        /// rather than null.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Points at the same ARTICULOS.CODIGO target as the class-level foreign key, and may be
        /// null since it is not [Required].
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Codart { get; set; }

        /// <summary>
        /// Centro de división del rubro (CENDIVS.CENTRO).
        /// </summary>
        [Display(Name = "Cendiv")]
        [Column("CENDIV")]
        public short? Cendiv { get; set; }

        #endregion Properties
    }
}
