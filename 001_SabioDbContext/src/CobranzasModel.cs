/*
 * Maps COBRANZAS rows keyed by three columns, with two optional shorts. It has no ClavePrimaria
 * attribute.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Comprobantes (NROCOM, TADOCT, PUNVEN, NUMSUC) que paga cada cobranza (NUMCOB) (columnas de TarjetasLiquidacionService).
    /// </summary>
    [Table("COBRANZAS")]
    public class CobranzasModel
    {
        /// <summary>
        /// Numcob, Nrocom and Tadoct are all marked IsPrimaryKey, so one Numcob can appear once for
        /// each Nrocom and Tadoct pair.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numcob")]
        [Column("NUMCOB")]
        public int Numcob { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Tadoct")]
        [Column("TADOCT")]
        public string Tadoct { get; set; }

        /// <summary>
        /// Punven and Numsuc are nullable shorts outside the key.
        /// </summary>
        [Display(Name = "Punven")]
        [Column("PUNVEN")]
        public short? Punven { get; set; }

        [Display(Name = "Numsuc")]
        [Column("NUMSUC")]
        public short? Numsuc { get; set; }
    }
}
