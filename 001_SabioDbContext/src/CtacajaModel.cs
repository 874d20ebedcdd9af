/*
 * Maps CTACAJA, pairing each caja number with an account code.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cuentas contables habilitadas en cada caja.
    /// </summary>
    [Table("CTACAJA")]
    [ClavePrimaria("PK_CTACAJA")]
    public class CtacajaModel
    {
        /// <summary>
        /// Caja and Ctacaj form the composite key, so a caja can list many accounts, each only
        /// once.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Caja")]
        [Column("CAJA")]
        public short Caja { get; set; }

        /// <summary>
        /// Ctacaj uses the same 12-character limit as the other account code columns.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(12)]
        [Display(Name = "Ctacaj")]
        [Column("CTACAJ")]
        public string Ctacaj { get; set; }
    }
}
