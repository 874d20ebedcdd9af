/*
 * Maps FAMILIAS_TIPO, the master of family types that FAMILIAS_ARTICULOS.TIPO references.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de tipos de familias.
    /// </summary>
    [Table("FAMILIAS_TIPO")]
    [Descripcion("Es el maestro de tipos de grupos de familias de articulos, ejemplo relacionados, equivalencias, etc")]
    [ClavePrimaria("PK_FAMILIAS_TIPO")]
    public class Familias_TipoModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public String Nombre { get; set; }

        /// <summary>
        /// Nullable Boolean flags whose Descripcion text carries a TIP:Boolean type hint and an LBL
        /// label matching the Display name.
        /// </summary>
        [Display(Name = "Bidireccional")]
        [Column("BIDIRE")]
        [Descripcion("TIP:Boolean\nLBL:Bidireccional")]
        public Boolean? Bidire { get; set; }

        [Display(Name = "Sin destino")]
        [Column("SINDES")]
        [Descripcion("TIP:Boolean\nLBL:Sin destino")]
        public Boolean? Sindes { get; set; }
    }
}
