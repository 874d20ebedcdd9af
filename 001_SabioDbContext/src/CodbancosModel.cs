/*
 * Maps CODBANCOS with a short key, a name, a 12-character account code, a one-character sign and
 * four optional flags.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Codigos de movimientos bancarios.
    /// </summary>
    [Table("CODBANCOS")]
    [ClavePrimaria("PK_CODBANCOS")]
    public class CodbancosModel
    {
        /// <summary>
        /// Numero is a short key.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Cuenta is capped at 12 characters, the same limit as CuebancosModel.Cuenta,
        /// CuentasModel.Cuenta and CtacajaModel.Ctacaj.
        /// </summary>
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        /// <summary>
        /// Signo holds at most one character.
        /// </summary>
        [MaxLength(1)]
        [Display(Name = "Signo")]
        [Column("SIGNO")]
        public string Signo { get; set; }

        /// <summary>
        /// Afeiva, Libiva, Contra and Sistem are bool?, each true, false or null.
        /// </summary>
        [Display(Name = "Afeiva")]
        [Column("AFEIVA")]
        public bool? Afeiva { get; set; }

        [Display(Name = "Libiva")]
        [Column("LIBIVA")]
        public bool? Libiva { get; set; }

        [Display(Name = "Contra")]
        [Column("CONTRA")]
        public bool? Contra { get; set; }

        [Display(Name = "Sistem")]
        [Column("SISTEM")]
        public bool? Sistem { get; set; }
    }
}
