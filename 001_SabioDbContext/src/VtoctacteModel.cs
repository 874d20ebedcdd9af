/*
 * Maps rows of the VTOCTACTE table: customer account due dates, each identified by the pair of
 * Asiento and Fecven, with the customer number and three nullable amounts (Saldo, Cmone2,
 * Cmone2x2). All three amounts carry the MONTOS Firebird attribute.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Vencimientos de cuenta corriente de clientes con su saldo real (CMONE2) y presupuestario (CMONE2X2) (columnas de CajasService.CobrarMasivoAsync).
    /// </summary>
    [Table("VTOCTACTE")]
    public class VtoctacteModel
    {
        /// <summary>
        /// Asiento and Fecven both carry IsPrimaryKey, so the key is the pair, and the same Asiento
        /// can appear once per due date.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENTO")]
        public int Asiento { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Fecven")]
        [Column("FECVEN")]
        public DateTime Fecven { get; set; }

        [Display(Name = "Cliente")]
        [Column("CLIENTE")]
        public int Cliente { get; set; }

        /// <summary>
        /// The amounts are nullable decimals, so a database null stays null instead of becoming
        /// zero.
        /// </summary>
        [Display(Name = "Saldo")]
        [Column("SALDO")]
        [Firebird("MONTOS")]
        public decimal? Saldo { get; set; }

        [Display(Name = "Cmone2")]
        [Column("CMONE2")]
        [Firebird("MONTOS")]
        public decimal? Cmone2 { get; set; }

        [Display(Name = "Cmone2x2")]
        [Column("CMONE2X2")]
        [Firebird("MONTOS")]
        public decimal? Cmone2x2 { get; set; }
    }
}
