/*
 * Maps MOVIMCONTA rows to MovimContaModel, keyed by the int Id, with no generator named on the
 * class. Almost every column is non-nullable, so an insert writes 0, the default DateTime, or null
 * strings for anything left unset, and a NULL read back into those properties fails. Only Asiento
 * and Hojaruta are nullable value types.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Movimientos contables de planilla de caja: cada renglón (debe/haber) de un encabezado (el
    /// asiento del movimiento, NROMOV) (columnas de CajasService.AgregarMovimientoAsync y SadAsientos).
    /// </summary>
    [Table("MOVIMCONTA")]
    public class MovimContaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("ID")]
        public int Id { get; set; }

        [Display(Name = "Nromov")]
        [Column("NROMOV")]
        public int Nromov { get; set; }

        /// <summary>
        /// Asiento is typed DateTime?, so it holds a date or null and cannot hold an entry number.
        /// </summary>
        [Display(Name = "Asiento")]
        [Column("ASIENTO")]
        public DateTime? Asiento { get; set; }

        [Display(Name = "Nrocaja")]
        [Column("NROCAJA")]
        public short Nrocaja { get; set; }

        [Display(Name = "Tipofl")]
        [Column("TIPOFL")]
        public short Tipofl { get; set; }

        /// <summary>
        /// Origfl, Importe and ImporteOri are three separate non-nullable MONTOS amounts, and this
        /// class does not derive any of them from the others.
        /// </summary>
        [Display(Name = "Origfl")]
        [Column("ORIGFL")]
        [Firebird("MONTOS")]
        public decimal Origfl { get; set; }

        [Display(Name = "Tipoorigfl")]
        [Column("TIPOORIGFL")]
        public short Tipoorigfl { get; set; }

        [Display(Name = "Nroorigfl")]
        [Column("NROORIGFL")]
        public string Nroorigfl { get; set; }

        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        [Display(Name = "Importe")]
        [Column("IMPORTE")]
        [Firebird("MONTOS")]
        public decimal Importe { get; set; }

        /// <summary>
        /// MonedaOrigen is a short, the same type as the key of MonedasModel.
        /// </summary>
        [Display(Name = "MonedaOrigen")]
        [Column("MONEDAORIGEN")]
        public short MonedaOrigen { get; set; }

        [Display(Name = "ImporteOri")]
        [Column("IMPORTEORI")]
        [Firebird("MONTOS")]
        public decimal ImporteOri { get; set; }

        /// <summary>
        /// Hojaruta is nullable, like the Hojaruta of MovcajasModel, so a row may carry none.
        /// </summary>
        [Display(Name = "Hojaruta")]
        [Column("HOJARUTA")]
        public int? Hojaruta { get; set; }

        [Display(Name = "Detalle")]
        [Column("DETALLE")]
        public string Detalle { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Deposi")]
        [Column("DEPOSI")]
        public short Deposi { get; set; }

        [Display(Name = "Cencos")]
        [Column("CENCOS")]
        public short Cencos { get; set; }

        /// <summary>
        /// TasaConversion and TasaConversionFic are non-nullable TASAS decimals, so 0 is stored
        /// when they are not set, and any code dividing by them must expect that zero.
        /// </summary>
        [Display(Name = "TasaConversion")]
        [Column("TASACONVERSION")]
        [Firebird("TASAS")]
        public decimal TasaConversion { get; set; }

        [Display(Name = "TasaConversionFic")]
        [Column("TASACONVERSIONFIC")]
        [Firebird("TASAS")]
        public decimal TasaConversionFic { get; set; }

        /// <summary>
        /// RefAuxiliar1 is the only property without a Display attribute, so DataAnnotations-based
        /// labels fall back to the property name.
        /// </summary>
        [Column("REFAUXILIAR1")]
        public string RefAuxiliar1 { get; set; }
    }
}
