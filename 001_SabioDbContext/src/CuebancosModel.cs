/*
 * Maps CUEBANCOS with a short key, bank and currency numbers, account strings and two optional
 * flags.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cuentas bancarias.
    /// </summary>
    [Table("CUEBANCOS")]
    [ClavePrimaria("PK_CUEBANCOS")]
    public class CuebancosModel
    {
        /// <summary>
        /// Numero is the single short key column.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Banco is non-nullable without Required, so it holds 0 when never set.
        /// </summary>
        [Display(Name = "Banco")]
        [Column("BANCO")]
        public short Banco { get; set; }

        [Display(Name = "Ctaban")]
        [Column("CTABAN")]
        public string Ctaban { get; set; }

        /// <summary>
        /// Cuenta is capped at 12 characters, while Ctaban has no limit.
        /// </summary>
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        /// <summary>
        /// Moneda is Required and non-nullable.
        /// </summary>
        [Required]
        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public short Moneda { get; set; }

        /// <summary>
        /// Deshab and Exterior are bool?, each true, false or null.
        /// </summary>
        [Display(Name = "Deshabilitado")]
        [Column("DESHAB")]
        public bool? Deshab { get; set; }

        [Display(Name = "Exterior")]
        [Column("EXTERIOR")]
        public bool? Exterior { get; set; }
    }
}
