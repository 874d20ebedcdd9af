/*
 * Maps TIPOMOV rows keyed by a short Numero, each with a Nombre, two account codes Ctaing and
 * Ctaegr, and a Cencos.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tipos de movimientos.
    /// </summary>
    [Table("TIPOMOV")]
    [ClavePrimaria("PK_TIPOMOV")]
    public class TipomovModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Ctaing and Ctaegr are capped at 12 characters, the same width as Cuenta in
        /// Presup_CtasModel.
        /// </summary>
        [MaxLength(12)]
        [Display(Name = "Ctaing")]
        [Column("CTAING")]
        public string Ctaing { get; set; }

        [MaxLength(12)]
        [Display(Name = "Ctaegr")]
        [Column("CTAEGR")]
        public string Ctaegr { get; set; }

        /// <summary>
        /// Cencos is a non-nullable short, so a row built without one holds 0.
        /// </summary>
        [Display(Name = "Centro de Costo")]
        [Column("CENCOS")]
        public short Cencos { get; set; }
    }
}
