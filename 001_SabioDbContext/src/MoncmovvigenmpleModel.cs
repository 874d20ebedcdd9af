/*
 * Maps MONCMOVVIGENMPLE to a keyless EF Core type. Its rows can only be queried through EF Core,
 * never tracked, inserted, updated or deleted, and identical rows come back as separate objects.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones vigentes de los movimientos no contables por prefijo (vista); la leen los controles de obra de ObrasNoConService.
    /// </summary>
    [Keyless]
    [Table("MONCMOVVIGENMPLE")]
    public class MoncmovvigenmpleModel
    {
        [Display(Name = "Prefijo")]
        [Column("PREFIJO")]
        public string Prefijo { get; set; }

        /// <summary>
        /// Numint is the only non-nullable column, so a NULL there fails when the row is read.
        /// Every other property here accepts null.
        /// </summary>
        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Prenum")]
        [Column("PRENUM")]
        public int? Prenum { get; set; }

        /// <summary>
        /// Fecanu is a nullable date, so a test on it can tell a stored date from no value.
        /// </summary>
        [Display(Name = "Fecanu")]
        [Column("FECANU")]
        public DateTime? Fecanu { get; set; }

        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int? Asient { get; set; }

        [Display(Name = "Mreglon")]
        [Column("MREGLON")]
        public short? Mreglon { get; set; }

        [Display(Name = "Artcod")]
        [Column("ARTCOD")]
        public string Artcod { get; set; }

        /// <summary>
        /// Cantid and Grilla2 may both be null, and a null Cantid is not the same as a quantity of
        /// zero.
        /// </summary>
        [Display(Name = "Cantid")]
        [Column("CANTID")]
        public decimal? Cantid { get; set; }

        [Display(Name = "Grilla2")]
        [Column("GRILLA2")]
        public string Grilla2 { get; set; }
    }
}
