/*
 * Maps one line of DETASIENTOS, identified by Numero plus Reglon, both marked IsPrimaryKey under
 * constraint PK_DETASIENTOS. It holds two separate groups of line columns. One is Cuenta, Tipo,
 * Monto and Observ. The other is Idcue, DebeHaber, Importe, Observa and ObservaPla. Each property
 * maps its own column, so filling one group leaves the other untouched.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de los asientos contables.
    /// </summary>
    [Table("DETASIENTOS")]
    [ClavePrimaria("PK_DETASIENTOS")]
    public class DetasientosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        public short Reglon { get; set; }

        /// <summary>
        /// MaxLength caps Cuenta at 12 characters and Tipo at 1 during validation. DebeHaber, the
        /// string beside Importe, has no such limit.
        /// </summary>
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        [MaxLength(1)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public string Tipo { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal? Monto { get; set; }

        [Display(Name = "Centro de Costo")]
        [Column("CENCOS")]
        public short? Cencos { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        /// <summary>
        /// Tasa uses the Firebird attribute with TASAS rather than MONTOS, unlike the amount
        /// columns Monto and Importe.
        /// </summary>
        [Display(Name = "Tasa")]
        [Column("TASA")]
        [Firebird("TASAS")]
        public decimal? Tasa { get; set; }

        /// <summary>
        /// Acuenta is a plain bool, so [Required] never fails, and an unset value is saved as
        /// false.
        /// </summary>
        [Required]
        [Display(Name = "Acuenta")]
        [Column("ACUENTA")]
        public bool Acuenta { get; set; }

        [Display(Name = "CodAsi")]
        [Column("CODASI")]
        public int? CodAsi { get; set; }

        [Display(Name = "Tercero")]
        [Column("TERCERO")]
        public int? Tercero { get; set; }

        /// <summary>
        /// Id, Idcue and Nrorenglon are non-nullable ints without IsPrimaryKey. They default to
        /// zero and take no part in the key.
        /// </summary>
        [Display(Name = "Id")]
        [Column("ID")]
        public int Id { get; set; }

        [Display(Name = "Idcue")]
        [Column("IDCUE")]
        public int Idcue { get; set; }

        [Display(Name = "Nrorenglon")]
        [Column("NRORENGLON")]
        public int Nrorenglon { get; set; }

        [Display(Name = "DebeHaber")]
        [Column("DEBEHABER")]
        public string DebeHaber { get; set; }

        [Display(Name = "Importe")]
        [Column("IMPORTE")]
        [Firebird("MONTOS")]
        public decimal? Importe { get; set; }

        [Display(Name = "Observa")]
        [Column("OBSERVA")]
        public string Observa { get; set; }

        [Display(Name = "ObservaPla")]
        [Column("OBSERVAPLA")]
        public string ObservaPla { get; set; }
    }
}
