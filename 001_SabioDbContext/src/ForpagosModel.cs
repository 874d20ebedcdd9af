/*
 * Maps FORPAGOS, the master of payment form types; its description lists 1 as Contado and 2 as
 * Cta.Cte.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de tipos de formas de pago.
    /// </summary>
    [Table("FORPAGOS")]
    [Descripcion("Maestro de tipos de formas de pago: 1-Contado,2-Cta.Cte.")]
    [ClavePrimaria("PK_FORPAGOS")]
    public class ForpagosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        /// <summary>
        /// The name is required here, unlike in several other masters in this set.
        /// </summary>
        [Required]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public String Nombre { get; set; }
    }
}
