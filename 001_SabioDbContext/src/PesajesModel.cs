/*
 * Maps PESAJES rows, weighings keyed by Numint. Each row holds two readings, Bruto and Tara, and
 * keeps each reading's date and time of day in separate columns. The columns from Ctacte to Lugcar
 * are optional links, and Anulad flags the row; every column but the key may be null.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Pesajes de balanza.
    /// </summary>
    [Table("PESAJES")]
    [ClavePrimaria("PK_PESAJES")]
    public class PesajesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Ctacte")]
        [Column("CTACTE")]
        public int? Ctacte { get; set; }

        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [Display(Name = "Numrem")]
        [Column("NUMREM")]
        public int? Numrem { get; set; }

        [Display(Name = "Numobr")]
        [Column("NUMOBR")]
        public int? Numobr { get; set; }

        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        [Display(Name = "Numtra")]
        [Column("NUMTRA")]
        public int? Numtra { get; set; }

        [Display(Name = "Numveh")]
        [Column("NUMVEH")]
        public short? Numveh { get; set; }

        [Display(Name = "Numcho")]
        [Column("NUMCHO")]
        public short? Numcho { get; set; }

        [Display(Name = "Lugcar")]
        [Column("LUGCAR")]
        public int? Lugcar { get; set; }

        /// <summary>
        /// Fecbru holds the date of the Bruto reading and Horbru its time; code that needs one
        /// instant must combine the two, and either may be null.
        /// </summary>
        [Display(Name = "Fecbru")]
        [Column("FECBRU")]
        public DateTime? Fecbru { get; set; }

        [Display(Name = "Horbru")]
        [Column("HORBRU")]
        public TimeSpan? Horbru { get; set; }

        /// <summary>
        /// The row has no net column, so any net figure must be derived from Bruto and Tara by the
        /// code that reads them.
        /// </summary>
        [Display(Name = "Bruto")]
        [Column("BRUTO")]
        [Firebird("MONTOS")]
        public decimal? Bruto { get; set; }

        [Display(Name = "Fectar")]
        [Column("FECTAR")]
        public DateTime? Fectar { get; set; }

        [Display(Name = "Hortar")]
        [Column("HORTAR")]
        public TimeSpan? Hortar { get; set; }

        [Display(Name = "Tara")]
        [Column("TARA")]
        [Firebird("MONTOS")]
        public decimal? Tara { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        [Display(Name = "Anulad")]
        [Column("ANULAD")]
        public bool? Anulad { get; set; }
    }
}
