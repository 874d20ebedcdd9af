/*
 * Maps TERCERIZACIONESOR rows keyed by Numero. Each row carries an optional Ordrep, two dates
 * Fecsal and Fecing, a Cuenta, a decimal Costo and Observ.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Trabajos tercerizados de las ordenes de reparacion.
    /// </summary>
    [Table("TERCERIZACIONESOR")]
    [ClavePrimaria("PK_TERCERIZACIONESOR")]
    public class TercerizacionesorModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Ordrep")]
        [Column("ORDREP")]
        public int? Ordrep { get; set; }

        [Display(Name = "Fecsal")]
        [Column("FECSAL")]
        public DateTime? Fecsal { get; set; }

        /// <summary>
        /// Fecsal and Fecing are independent nullable dates; nothing here requires Fecing to come
        /// after Fecsal.
        /// </summary>
        [Display(Name = "Fecing")]
        [Column("FECING")]
        public DateTime? Fecing { get; set; }

        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public int? Cuenta { get; set; }

        /// <summary>
        /// Tagged Firebird("MONTOS") like the other decimal amounts.
        /// </summary>
        [Display(Name = "Costo")]
        [Column("COSTO")]
        [Firebird("MONTOS")]
        public decimal? Costo { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }
    }
}
