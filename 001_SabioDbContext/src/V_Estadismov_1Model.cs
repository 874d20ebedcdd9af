/*
 * Describes the rows of V_ESTADISMOV_1 as a read-only EF Core entity, with one property per column
 * bound by Column, a UI label from Display and a validation length from MaxLength. Most columns
 * come in pairs, a number column followed by a text column with the same suffix, such as Numven
 * and Nomven, so both are read from the same row. Amounts mix decimal and double, which shapes any
 * arithmetic done on them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Keyless means no identity: EF Core does not track, update or de-duplicate these rows, so two
    /// identical rows in the result are returned as two objects.
    /// </summary>
    [Table("V_ESTADISMOV_1")]
    [Keyless]
    public class V_Estadismov_1Model
    {
        /// <summary>
        /// Numcta and the other nullable int or short number columns read NULL as null, so grouping
        /// on one of them puts the rows where it is missing into a separate null group.
        /// </summary>
        [Display(Name = "Numcta")]
        [Column("NUMCTA")]
        public int? Numcta { get; set; }

        [MaxLength(100)]
        [Display(Name = "Nomcta")]
        [Column("NOMCTA")]
        public string? Nomcta { get; set; }

        [Display(Name = "Numven")]
        [Column("NUMVEN")]
        public int? Numven { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomven")]
        [Column("NOMVEN")]
        public string? Nomven { get; set; }

         [Display(Name = "Numcat")]
        [Column("NUMCAT")]
        public int? Numcat { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomcat")]
        [Column("NOMCAT")]
        public string? Nomcat { get; set; }

        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        public string? Codart { get; set; }

        [MaxLength(250)]
        [Display(Name = "Desart")]
        [Column("DESART")]
        public string? Desart { get; set; }

        [Display(Name = "Numloc")]
        [Column("NUMLOC")]
        public int? Numloc { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomloc")]
        [Column("NOMLOC")]
        public string? Nomloc { get; set; }

        /// <summary>
        /// Numpro is one of ten non-nullable properties here, together with Nummon, Numsuc, Tipcom,
        /// Unineg, Fecha, Descue, Asient, Turcaj and Tippro, and a NULL in any of these columns
        /// makes reading the row throw.
        /// </summary>
        [Display(Name = "Numpro")]
        [Column("NUMPRO")]
        public int Numpro { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nompro")]
        [Column("NOMPRO")]
        public string? Nompro { get; set; }

        [Display(Name = "Numrub")]
        [Column("NUMRUB")]
        public short? Numrub { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomrub")]
        [Column("NOMRUB")]
        public string? Nomrub { get; set; }

        [Display(Name = "Numsub")]
        [Column("NUMSUB")]
        public short? Numsub { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomsub")]
        [Column("NOMSUB")]
        public string? Nomsub { get; set; }

        [Display(Name = "Nummar")]
        [Column("NUMMAR")]
        public int? Nummar { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nommar")]
        [Column("NOMMAR")]
        public string? Nommar { get; set; }

        [Display(Name = "Numzon")]
        [Column("NUMZON")]
        public int? Numzon { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomzon")]
        [Column("NOMZON")]
        public string? Nomzon { get; set; }

        [Display(Name = "Numtim")]
        [Column("NUMTIM")]
        public short? Numtim { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomtim")]
        [Column("NOMTIM")]
        public string? Nomtim { get; set; }

        [Display(Name = "Numact")]
        [Column("NUMACT")]
        public int? Numact { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomact")]
        [Column("NOMACT")]
        public string? Nomact { get; set; }

        [Display(Name = "Numres")]
        [Column("NUMRES")]
        public short? Numres { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomres")]
        [Column("NOMRES")]
        public string? Nomres { get; set; }

        [Display(Name = "Numfor")]
        [Column("NUMFOR")]
        public int? Numfor { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomfor")]
        [Column("NOMFOR")]
        public string? Nomfor { get; set; }

        /// <summary>
        /// The Display label differs from the property name here, so UI code that builds headers
        /// from Display shows that label while queries still use Codcom.
        /// </summary>
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("CODCOM")]
        public string? Codcom { get; set; }

        [MaxLength(40)]
        [Display(Name = "Descom")]
        [Column("DESCOM")]
        public string? Descom { get; set; }

        [Display(Name = "Moneda")]
        [Column("NUMMON")]
        public int Nummon { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nommon")]
        [Column("NOMMON")]
        public string? Nommon { get; set; }

        [Display(Name = "Numdep")]
        [Column("NUMDEP")]
        public short? Numdep { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomdep")]
        [Column("NOMDEP")]
        public string? Nomdep { get; set; }

        [Display(Name = "Numsuc")]
        [Column("NUMSUC")]
        public short Numsuc { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomsuc")]
        [Column("NOMSUC")]
        public string? Nomsuc { get; set; }

        [Display(Name = "Tipcom")]
        [Column("TIPCOM")]
        public short Tipcom { get; set; }

        [Display(Name = "U.Negocio")]
        [Column("UNINEG")]
        public int Unineg { get; set; }

        /// <summary>
        /// Fecha is a non-nullable DateTime, so range filters on it need no null handling, and a
        /// row is only read if the column holds a value.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Nummod")]
        [Column("NUMMOD")]
        public int? Nummod { get; set; }

        [MaxLength(250)]
        [Display(Name = "Nommod")]
        [Column("NOMMOD")]
        public string? Nommod { get; set; }

        /// <summary>
        /// Cantid is double? while Preuni is decimal?, and C# has no implicit conversion between
        /// the two, so an expression like Preuni * Cantid does not compile until one side is cast,
        /// e.g. (decimal?)Cantid.
        /// </summary>
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        public double? Cantid { get; set; }

        [Display(Name = "Preuni")]
        [Column("PREUNI")]
        public decimal? Preuni { get; set; }

        /// <summary>
        /// Descue is the only non-nullable decimal here, while Preuni, Iva, Pordes and Monto are
        /// decimal? and turn any sum they are part of into null when missing.
        /// </summary>
        [Display(Name = "Descue")]
        [Column("DESCUE")]
        public decimal Descue { get; set; }

        [Display(Name = "Iva")]
        [Column("IVA")]
        public decimal? Iva { get; set; }

        [Display(Name = "Pordes")]
        [Column("PORDES")]
        public decimal? Pordes { get; set; }

        /// <summary>
        /// Neto, Total and Totcos are binary floating point, so sums carry rounding error: adding
        /// 0.1 ten times gives 0.9999999999999999, not 1, and equality tests on totals need
        /// rounding or a tolerance.
        /// </summary>
        [Display(Name = "Neto")]
        [Column("NETO")]
        public double? Neto { get; set; }

        [Display(Name = "Total")]
        [Column("TOTAL")]
        public double? Total { get; set; }

        [Display(Name = "Totcos")]
        [Column("TOTCOS")]
        public double? Totcos { get; set; }

        [MaxLength(15)]
        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string? Nrocom { get; set; }

        /// <summary>
        /// MaxLength(1) makes validation reject a Signo longer than one character, but a longer
        /// value read from the database is kept as is.
        /// </summary>
        [MaxLength(1)]
        [Display(Name = "Signo")]
        [Column("SIGNO")]
        public string? Signo { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        public decimal? Monto { get; set; }

        /// <summary>
        /// Asient and Turcaj are non-nullable int, so a row with NULL in either fails to load
        /// rather than reading as zero.
        /// </summary>
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [MaxLength(20)]
        [Display(Name = "Tabla")]
        [Column("TABLA")]
        public string? Tabla { get; set; }

        [Display(Name = "Numvpe")]
        [Column("NUMVPE")]
        public int? Numvpe { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomvpe")]
        [Column("NOMVPE")]
        public string? Nomvpe { get; set; }

        [Display(Name = "Numcaj")]
        [Column("NUMCAJ")]
        public int? Numcaj { get; set; }

        [Display(Name = "Turcaj")]
        [Column("TURCAJ")]
        public int Turcaj { get; set; }

        [Display(Name = "Presup")]
        [Column("PRESUP")]
        public int? Presup { get; set; }

        [Display(Name = "Muestk")]
        [Column("MUESTK")]
        public int? Muestk { get; set; }

        [Display(Name = "Tippro")]
        [Column("TIPPRO")]
        public short Tippro { get; set; }

        /// <summary>
        /// Kilos is double?, like Cantid, so multiplying it with a decimal price needs the same
        /// explicit cast.
        /// </summary>
        [Display(Name = "Kilos")]
        [Column("KILOS")]
        public double? Kilos { get; set; }
    }
}
