/*
 * Maps CHOFERES with a short key and two unbounded strings for name and document.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de choferes.
    /// </summary>
    [Table("CHOFERES")]
    [ClavePrimaria("PK_CHOFERES")]
    public class ChoferesModel
    {
        /// <summary>
        /// Numero is a short, so keys fit in 16 bits.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Dni")]
        [Column("DNI")]
        public string Dni { get; set; }
    }
}
