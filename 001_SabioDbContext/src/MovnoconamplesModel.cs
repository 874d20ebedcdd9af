/*
 * Maps MOVNOCONAMPLES to a keyless EF Core type. Its rows are read-only through EF Core, and
 * duplicates are returned as separate objects.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de los movimientos no contables aplicados a otro comprobante (vista, por Pasient); la leen los controles de obra de ObrasNoConService.
    /// </summary>
    [Keyless]
    [Table("MOVNOCONAMPLES")]
    public class MovnoconamplesModel
    {
        /// <summary>
        /// Pasient and Numint are the only non-nullable columns, so every row must hold both;
        /// everything else may be null.
        /// </summary>
        [Display(Name = "Pasient")]
        [Column("PASIENT")]
        public int Pasient { get; set; }

        [Display(Name = "Prefijo")]
        [Column("PREFIJO")]
        public string Prefijo { get; set; }

        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Prenum and Preglon are nullable, with the same types as Prenum and Mreglon in
        /// MoncmovvigenmpleModel.
        /// </summary>
        [Display(Name = "Prenum")]
        [Column("PRENUM")]
        public int? Prenum { get; set; }

        [Display(Name = "Preglon")]
        [Column("PREGLON")]
        public short? Preglon { get; set; }

        [Display(Name = "Fecanu")]
        [Column("FECANU")]
        public DateTime? Fecanu { get; set; }

        [Display(Name = "Artcod")]
        [Column("ARTCOD")]
        public string Artcod { get; set; }

        [Display(Name = "Cantid")]
        [Column("CANTID")]
        public decimal? Cantid { get; set; }

        /// <summary>
        /// Fecha, Fechaene and Fechaprog are three independent nullable dates, with Fecanu a
        /// fourth. Null in one says nothing about the others.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Fechaene")]
        [Column("FECHAENE")]
        public DateTime? Fechaene { get; set; }

        [Display(Name = "Fechaprog")]
        [Column("FECHAPROG")]
        public DateTime? Fechaprog { get; set; }
    }
}
