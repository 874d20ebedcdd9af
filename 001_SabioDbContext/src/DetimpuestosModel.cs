/*
 * Maps DETIMPUESTOS, the taxes that took part in an accounting voucher. Each row holds a tax from
 * IMPUESTOS with its base, alícuota and amount for one entry in MOVCONTABLES. Asiento and Numimp
 * form the primary key, so a tax appears at most once per entry.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// The ASIENTO column refers to MOVCONTABLES.ASIENT, whose column name differs, and deleting
    /// that voucher cascades to these rows. The three amounts all carry the MONTOS tag and may be
    /// null.
    /// </summary>
    [Table("DETIMPUESTOS")]
    [Descripcion("Es el registro de los impuestos que participaron de un comprobante contable.")]
    [ClavePrimaria("PK_DETIMPUESTOS")]
    [ClaveForanea("FK_DETIMPUESTOS_MOVCON", "ASIENTO", "MOVCONTABLES", "ASIENT", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_DETIMPUESTOS_NUMIMP", "NUMIMP", "IMPUESTOS", "NUMERO")]
    public class DetimpuestosModel
    {
        // Asiento
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENTO")]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
        public int Asiento { get; set; }

        // Numimp
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numimp")]
        [Column("NUMIMP")]
        [IsForeignKey(Tabla = "IMPUESTOS", Campo = "NUMERO")]
        public int Numimp { get; set; }

        // Baseim
        [Display(Name = "Baseim")]
        [Column("BASEIM")]
        [Firebird("MONTOS")]
        public decimal? Baseim { get; set; }

        // Alicuo
        [Display(Name = "Alícuota")]
        [Column("ALICUO")]
        [Firebird("MONTOS")]
        public decimal? Alicuo { get; set; }

        // Monto
        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal? Monto { get; set; }

        // Liqpro
        [Display(Name = "Liqpro")]
        [Column("LIQPRO")]
        public int? Liqpro { get; set; }

        /// <summary>
        /// Asiendebcred is an optional integer with no foreign key declared on it.
        /// </summary>
        [Display(Name = "Asiendebcred")]
        [Column("ASIENDEBCRED")]
        public int? Asiendebcred { get; set; }

        /// <summary>
        /// Modulo is an optional short and is outside every key.
        /// </summary>
        [Display(Name = "Modulo")]
        [Column("MODULO")]
        public short? Modulo { get; set; }
    }
}
