/*
 * Maps MOVBANCOS rows to MovbancosModel, keyed by three key-marked properties together: Numero,
 * Asient and Reglon. Required columns are non-nullable value types; the rest are nullable, so a
 * missing value reads as null.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Movimientos de las cuentas bancarias.
    /// </summary>
    [Table("MOVBANCOS")]
    [ClavePrimaria("PK_MOVBANCOS")]
    public class MovbancosModel
    {
        /// <summary>
        /// Numero and Reglon are shorts and Asient an int, so two of the three key parts stop at
        /// 32767.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        public short Reglon { get; set; }

        [Required]
        [Display(Name = "Tipmov")]
        [Column("TIPMOV")]
        public short Tipmov { get; set; }

        /// <summary>
        /// Fecha is required, while Fecven and Feccon, further down, are optional dates.
        /// </summary>
        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Vencimiento")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        /// <summary>
        /// Monto is a required decimal tagged MONTOS, while Alicuo, further down, is tagged
        /// PORCENTAJES, so the two decimals are tagged differently.
        /// </summary>
        [Required]
        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal Monto { get; set; }

        [Display(Name = "Nº Comprobante")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        [Display(Name = "Alicuo")]
        [Column("ALICUO")]
        [Firebird("PORCENTAJES")]
        public decimal? Alicuo { get; set; }

        [Display(Name = "Feccon")]
        [Column("FECCON")]
        public DateTime? Feccon { get; set; }

        /// <summary>
        /// Mescon and Anicon are separate nullable shorts next to the nullable date Feccon, so the
        /// three can be filled independently of one another.
        /// </summary>
        [Display(Name = "Mescon")]
        [Column("MESCON")]
        public short? Mescon { get; set; }

        [Display(Name = "Anicon")]
        [Column("ANICON")]
        public short? Anicon { get; set; }

        [Display(Name = "Extcon")]
        [Column("EXTCON")]
        public string Extcon { get; set; }

        [Display(Name = "Tipoban")]
        [Column("TIPOBAN")]
        public short? Tipoban { get; set; }
    }
}
