/*
 * Maps OFERTA rows keyed by Numero, each with an optional Desde and Hasta date.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Ofertas.
    /// </summary>
    [Table("OFERTA")]
    [ClavePrimaria("PK_OFERTA")]
    public class OfertaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Nothing in this class checks that Desde precedes Hasta, and either may be null on its
        /// own.
        /// </summary>
        [Display(Name = "Desde")]
        [Column("DESDE")]
        public DateTime? Desde { get; set; }

        [Display(Name = "Hasta")]
        [Column("HASTA")]
        public DateTime? Hasta { get; set; }
    }
}
