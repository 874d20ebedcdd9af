/*
 * Maps DETPLANES_PRO rows, each keyed by the single int Numint under PK_DETPLANES_PRO rather than
 * by a number-and-line pair. Every other column is nullable, so Numpla, Numped, Provee and the
 * rest read as null when the database holds none.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de los planes de produccion.
    /// </summary>
    [Table("DETPLANES_PRO")]
    [ClavePrimaria("PK_DETPLANES_PRO")]
    public class Detplanes_ProModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Numpla")]
        [Column("NUMPLA")]
        public int? Numpla { get; set; }

        [Display(Name = "Numped")]
        [Column("NUMPED")]
        public int? Numped { get; set; }

        /// <summary>
        /// Canpla and Canifa are nullable decimals tagged Firebird MONTOS, as the amount columns
        /// are elsewhere. Esexte and Numpro below are nullable shorts.
        /// </summary>
        [Display(Name = "Canpla")]
        [Column("CANPLA")]
        [Firebird("MONTOS")]
        public decimal? Canpla { get; set; }

        [Display(Name = "Canifa")]
        [Column("CANIFA")]
        [Firebird("MONTOS")]
        public decimal? Canifa { get; set; }

        [Display(Name = "Esexte")]
        [Column("ESEXTE")]
        public short? Esexte { get; set; }

        [Display(Name = "Numpro")]
        [Column("NUMPRO")]
        public short? Numpro { get; set; }

        [Display(Name = "Provee")]
        [Column("PROVEE")]
        public int? Provee { get; set; }
    }
}
