/*
 * Maps GANESC, a scale for withholding on payment orders. For each REGGAN number, the rows give
 * amount bands, each with a fixed amount and a rate.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Escala de retenciones de ganancia.
    /// </summary>
    [Table("GANESC")]
    [Descripcion("Definicion de la escala de retenciones de ganancia en ordenes de pago.")]
    [ClavePrimaria("PK_GANESC")]
    [ClaveForanea("FK_GANESC_NUMERO", "NUMERO", "REGGAN", "NUMERO")]
    public class GanescModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [IsForeignKey(Tabla = "REGGAN", Campo = "NUMERO")]
        public Int16 Numero { get; set; }

        /// <summary>
        /// DESDE and HASTA are part of the key with NUMERO, so one regime holds one row per band,
        /// such as 0 to 10000 and then 10000 to 50000.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Desde")]
        [Column("DESDE")]
        [Firebird("MONTOS")]
        public Decimal Desde { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Hasta")]
        [Column("HASTA")]
        [Firebird("MONTOS")]
        public Decimal Hasta { get; set; }

        /// <summary>
        /// Nullable amount using the MONTOS type name instead of an explicit precision.
        /// </summary>
        [Display(Name = "Fijo")]
        [Column("FIJO")]
        [Firebird("MONTOS")]
        public Decimal? Fijo { get; set; }

        /// <summary>
        /// Uses the PORCENTAJES type name, not MONTOS.
        /// </summary>
        [Display(Name = "Alícuota")]
        [Column("ALICUO")]
        [Firebird("PORCENTAJES")]
        public Decimal? Alicuo { get; set; }
    }
}
