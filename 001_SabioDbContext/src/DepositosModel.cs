/*
 * Maps rows of the DEPOSITOS table, keyed by the short Numero under constraint PK_DEPOSITOS.
 * Besides the key, only Numsuc and Deposi are non-nullable. Every other number is nullable, so an
 * unset value reads as null rather than zero.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de depositos.
    /// </summary>
    [Table("DEPOSITOS")]
    [ClavePrimaria("PK_DEPOSITOS")]
    public class DepositosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        /// <summary>
        /// Numsuc and Deposi are plain shorts, so a null in their columns can't be held here, and
        /// [Required] never rejects a zero.
        /// </summary>
        [Required]
        [Display(Name = "Numsuc")]
        [Column("NUMSUC")]
        public short Numsuc { get; set; }

        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public short Deposi { get; set; }

        [Display(Name = "Boca")]
        [Column("BOCA")]
        public short? Boca { get; set; }

        [Display(Name = "Bocfac")]
        [Column("BOCFAC")]
        public short? Bocfac { get; set; }

        [Display(Name = "Centro de Costo")]
        [Column("CENCOS")]
        public short? Cencos { get; set; }

        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public short? Moneda { get; set; }

        /// <summary>
        /// EsOficina is a nullable bool, so it has three states: true, false and unset.
        /// </summary>
        [Display(Name = "Es oficina")]
        [Column("ESOFICINA")]
        public bool? EsOficina { get; set; }

        [Display(Name = "Días de entrega")]
        [Column("DIAS")]
        public int? Dias { get; set; }
    }
}
