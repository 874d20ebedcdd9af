/*
 * Maps PRESUP_CTAS rows keyed by Numero plus Cuenta, so one Cuenta appears at most once per
 * Numero.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de los presupuestos contables.
    /// </summary>
    [Table("PRESUP_CTAS")]
    [ClavePrimaria("PK_PRESUP_CTAS")]
    public class Presup_CtasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Up to 12 characters, the same limit as Ctaing and Ctaegr in TipomovModel.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }
    }
}
