/*
 * Maps the CLAVEN table as a keyless entity, so its rows are read and never tracked or saved
 * through this type. It has no ClavePrimaria or key attributes. Its non-nullable columns must hold
 * values in every row read; the totals are nullable decimals.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Cabecera de comprobantes de venta por asiento, con los totales y el saldo operativo (Totopesald) que lee el historial de aplicaciones.
    /// </summary>
    [Keyless]
    [Table("CLAVEN")]
    public class ClavenModel
    {
        /// <summary>
        /// Asiento is a plain int here, not a key, because the type is keyless.
        /// </summary>
        [Display(Name = "Asiento")]
        [Column("ASIENTO")]
        public int Asiento { get; set; }

        [Display(Name = "Compro")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        /// <summary>
        /// Fecha is a non-nullable DateTime, so a row with a NULL date cannot be read.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "TipoTran")]
        [Column("TIPOTRAN")]
        public string TipoTran { get; set; }

        [Display(Name = "Nomcomer")]
        [Column("NOMCOMER")]
        public string Nomcomer { get; set; }

        [Display(Name = "Observ")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        /// <summary>
        /// Anulado is a non-nullable bool, and Salto a non-nullable int. Both must be present in
        /// every row read.
        /// </summary>
        [Display(Name = "Anulado")]
        [Column("ANULADO")]
        public bool Anulado { get; set; }

        /// <summary>
        /// Estado is a string here, unlike the short Estado columns in ChequesproModel and
        /// CheqvaloresModel.
        /// </summary>
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public string Estado { get; set; }

        [Display(Name = "Salto")]
        [Column("SALTO")]
        public int Salto { get; set; }

        [Display(Name = "Total")]
        [Column("TOTAL")]
        public decimal? Total { get; set; }

        /// <summary>
        /// Totopesald is a nullable decimal next to Total; a missing value reads as null, not 0.
        /// </summary>
        [Display(Name = "Totopesald")]
        [Column("TOTOPESALD")]
        public decimal? Totopesald { get; set; }

        /// <summary>
        /// Iva1 to Iva5 are five separate nullable decimals. Unlike the decimals in most other
        /// models, they carry no Firebird tag.
        /// </summary>
        [Display(Name = "Iva1")]
        [Column("IVA1")]
        public decimal? Iva1 { get; set; }

        [Display(Name = "Iva2")]
        [Column("IVA2")]
        public decimal? Iva2 { get; set; }

        [Display(Name = "Iva3")]
        [Column("IVA3")]
        public decimal? Iva3 { get; set; }

        [Display(Name = "Iva4")]
        [Column("IVA4")]
        public decimal? Iva4 { get; set; }

        [Display(Name = "Iva5")]
        [Column("IVA5")]
        public decimal? Iva5 { get; set; }
    }
}
