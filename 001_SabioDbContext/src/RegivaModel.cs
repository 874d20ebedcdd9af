/*
 * Maps REGIVA rows, the IVA regimes, keyed by a short Numero with an optional Nombre and three
 * optional settings.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Regimenes de IVA.
    /// </summary>
    [Table("REGIVA")]
    [ClavePrimaria("PK_REGIVA")]
    public class RegivaModel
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
        /// Codiva, Disiva and Identi are all nullable, so a regime can be stored with none of them
        /// set, and a null Disiva is distinct from false.
        /// </summary>
        [Display(Name = "Codiva")]
        [Column("CODIVA")]
        public short? Codiva { get; set; }

        [Display(Name = "Disiva")]
        [Column("DISIVA")]
        public bool? Disiva { get; set; }

        [Display(Name = "Identi")]
        [Column("IDENTI")]
        public short? Identi { get; set; }
    }
}
