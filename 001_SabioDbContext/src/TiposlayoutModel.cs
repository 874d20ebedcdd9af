/*
 * Maps TIPOSLAYOUT rows keyed by a short Numero, each with a Nombre and Tabla and optionally an
 * SQL statement in Sensql and a Comprobantes string.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tipos de layout.
    /// </summary>
    [Table("TIPOSLAYOUT")]
    [ClavePrimaria("PK_TIPOSLAYOUT")]
    public class TiposlayoutModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Tabla")]
        [Column("TABLA")]
        public string Tabla { get; set; }

        /// <summary>
        /// Declared string?, so code that runs or shows Sensql must handle null.
        /// </summary>
        [Display(Name = "Sentencia SQL")]
        [Column("SENSQL")]
        public string? Sensql { get; set; }

        /// <summary>
        /// Like Sensql, this is declared string?, so null is an expected value; Princi below is
        /// also nullable and may be unset.
        /// </summary>
        [Display(Name = "Comprobantes")]
        [Column("COMPROBANTES")]
        public string? Comprobantes { get; set; }

        /// <summary>
        /// Marks the layout offered first (principal) among those of the same table.
        /// </summary>
        [Display(Name = "Principal")]
        [Column("PRINCI")]
        public bool? Princi { get; set; }
    }
}
