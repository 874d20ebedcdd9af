/*
 * Maps one row of the CUPONES table to properties that bind to columns through Column and take
 * their labels from Display. Rows are keyed by Numint. SabioPkGenerator names GEN_CUP for that
 * key, and ClavePrimaria names the constraint PK_CUPONES. Every other column is optional, held in
 * nullable value types or plain strings.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cupones de tarjetas.
    /// </summary>
    [Table("CUPONES")]
    [ClavePrimaria("PK_CUPONES")]
    [SabioPkGenerator("GEN_CUP")]
    public class CuponesModel
    {
        /// <summary>
        /// Numint is the only IsPrimaryKey member. [Required] never fails on an int because the
        /// value can't be null, so a zero still passes validation.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Tarjet")]
        [Column("TARJET")]
        public short? Tarjet { get; set; }

        [Display(Name = "Numtar")]
        [Column("NUMTAR")]
        public string Numtar { get; set; }

        [Display(Name = "Autori")]
        [Column("AUTORI")]
        public string Autori { get; set; }

        [Display(Name = "Titula")]
        [Column("TITULA")]
        public string Titula { get; set; }

        [Display(Name = "Teléfono")]
        [Column("TELEFO")]
        public string Telefo { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short? Tipo { get; set; }

        /// <summary>
        /// Monto is a nullable decimal with the Firebird attribute set to MONTOS, the tag the other
        /// decimal amount and quantity columns in these models also carry.
        /// </summary>
        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal? Monto { get; set; }

        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [Display(Name = "Id_Web")]
        [Column("ID_WEB")]
        public string Id_Web { get; set; }

        /// <summary>Tipo, punto de venta, número y sucursal del comprobante con que se cobró el cupón (los cruza con COBRANZAS TarjetasLiquidacionService).</summary>
        [Display(Name = "Tadoct")]
        [Column("TADOCT")]
        public string Tadoct { get; set; }

        [Display(Name = "Punven")]
        [Column("PUNVEN")]
        public short? Punven { get; set; }

        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Numsuc")]
        [Column("NUMSUC")]
        public short? Numsuc { get; set; }
    }
}
