/*
 * Maps the ASIENTOS header table, one property per column. It is the only model here besides
 * CuentasModel that names a key generator, GEN_ASI, through SabioPkGenerator. Required columns are
 * non-nullable; the others are nullable.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cabecera de los asientos contables.
    /// </summary>
    [Table("ASIENTOS")]
    [ClavePrimaria("PK_ASIENTOS")]
    [SabioPkGenerator("GEN_ASI")]
    public class AsientosModel
    {
        /// <summary>
        /// Numero is the single key column, paired with the GEN_ASI generator named on the class.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Fecha is a Required, non-nullable DateTime, while Hora and Fecing are optional, so every
        /// header has at least a date.
        /// </summary>
        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }

        [Display(Name = "Fecing")]
        [Column("FECING")]
        public DateTime? Fecing { get; set; }

        /// <summary>
        /// Concep is capped at 250 characters.
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Concepto")]
        [Column("CONCEP")]
        public string Concep { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short? Tipo { get; set; }

        [Display(Name = "Subtip")]
        [Column("SUBTIP")]
        public short? Subtip { get; set; }

        /// <summary>
        /// Asidep is Required and a non-nullable short. Asinum, beside it, is nullable.
        /// </summary>
        [Required]
        [Display(Name = "Asidep")]
        [Column("ASIDEP")]
        public short Asidep { get; set; }

        [Display(Name = "Asinum")]
        [Column("ASINUM")]
        public int? Asinum { get; set; }

        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public short? Deposi { get; set; }

        [Display(Name = "Respon")]
        [Column("RESPON")]
        public short? Respon { get; set; }

        [Display(Name = "Unineg")]
        [Column("UNINEG")]
        public short? Unineg { get; set; }

        /// <summary>
        /// Presup and Oculta are bool?, each true, false or null.
        /// </summary>
        [Display(Name = "Presup")]
        [Column("PRESUP")]
        public bool? Presup { get; set; }

        [Display(Name = "Oculta")]
        [Column("OCULTA")]
        public bool? Oculta { get; set; }

        /// <summary>
        /// Compro is an unbounded string, and Nroint is a nullable int.
        /// </summary>
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [Display(Name = "Nroint")]
        [Column("NROINT")]
        public int? Nroint { get; set; }
    }
}
