/*
 * Maps PERFIL_CLIENTE rows, one per client account, keyed by Cuenta.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Perfil de los clientes.
    /// </summary>
    [Table("PERFIL_CLIENTE")]
    [ClavePrimaria("PK_PERFIL_CLIENTE")]
    public class Perfil_ClienteModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public int Cuenta { get; set; }

        /// <summary>
        /// Decimal and nullable, and tagged Firebird("MONTOS") like the other amount columns.
        /// </summary>
        [Display(Name = "Benefi_Gral")]
        [Column("BENEFI_GRAL")]
        [Firebird("MONTOS")]
        public decimal? Benefi_Gral { get; set; }
    }
}
