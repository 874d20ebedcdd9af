/*
 * Maps MOVCHEQUESPRO rows to a class keyed by four key-marked properties together: Numero, Cheque,
 * Asient and Reglon.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Movimientos de los cheques propios.
    /// </summary>
    [Table("MOVCHEQUESPRO")]
    [ClavePrimaria("PK_MOVCHEQUESPRO")]
    public class MovchequesproModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Cheque is a short, so its key values cannot exceed 32767, while Numero and Asient are
        /// ints.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cheque")]
        [Column("CHEQUE")]
        public short Cheque { get; set; }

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

        /// <summary>
        /// Fecha, Caja and Estado are nullable, with the same types as the non-key columns of
        /// Movcheques3Model.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Caja")]
        [Column("CAJA")]
        public int? Caja { get; set; }

        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public short? Estado { get; set; }
    }
}
