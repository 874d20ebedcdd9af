/*
 * Maps CHEQUESPRO rows, one per cheque, keyed by Numero and Cheque, with dates, amount, holder and
 * state columns.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cheques propios emitidos de cada chequera.
    /// </summary>
    [Table("CHEQUESPRO")]
    [ClavePrimaria("PK_CHEQUESPRO")]
    public class ChequesproModel
    {
        /// <summary>
        /// Numero and Cheque together form the composite key, so numbering restarts per Numero.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cheque")]
        [Column("CHEQUE")]
        public short Cheque { get; set; }

        /// <summary>
        /// Fecha and Fecven are both nullable DateTime values.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Vencimiento")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        /// <summary>
        /// Monto is tagged MONTOS and is nullable.
        /// </summary>
        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal? Monto { get; set; }

        [Display(Name = "Titula")]
        [Column("TITULA")]
        public string Titula { get; set; }

        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        public int? Asient { get; set; }

        [Display(Name = "Nroser")]
        [Column("NROSER")]
        public int? Nroser { get; set; }

        [Display(Name = "Parii")]
        [Column("PARII")]
        public string Parii { get; set; }

        [Display(Name = "Noalao")]
        [Column("NOALAO")]
        public short? Noalao { get; set; }

        /// <summary>
        /// Conser and Estado are non-nullable without Required. Every row must hold a value for
        /// them, and an unset instance holds false and 0.
        /// </summary>
        [Display(Name = "Conser")]
        [Column("CONSER")]
        public bool Conser { get; set; }

        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public short Estado { get; set; }
    }
}
