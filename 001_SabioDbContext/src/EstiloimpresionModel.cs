/*
 * Maps each ESTILOIMPRESION row to EstiloimpresionModel, one property per column, keyed by the
 * short Numero; the class attributes give the key constraint name PK_ESTILOIMPRESION and the
 * generator name GEN_ESI as plain strings.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Estilos de impresion de los comprobantes.
    /// </summary>
    [Table("ESTILOIMPRESION")]
    [ClavePrimaria("PK_ESTILOIMPRESION")]
    [SabioPkGenerator("GEN_ESI")]
    public class EstiloimpresionModel
    {
        /// <summary>
        /// Numero is a short, so key values must fit between -32768 and 32767.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Tabla")]
        [Column("TABLA")]
        public string Tabla { get; set; }

        /// <summary>
        /// Tipcom, Tiphoj, Tipimp and Orient are non-nullable shorts, so a row with NULL in any of
        /// them cannot be materialized into this type. Genret, further down, is nullable and reads
        /// NULL as no value.
        /// </summary>
        [Required]
        [Display(Name = "Tipcom")]
        [Column("TIPCOM")]
        public short Tipcom { get; set; }

        [Required]
        [Display(Name = "Tiphoj")]
        [Column("TIPHOJ")]
        public short Tiphoj { get; set; }

        [Required]
        [Display(Name = "Tipimp")]
        [Column("TIPIMP")]
        public short Tipimp { get; set; }

        [Required]
        [Display(Name = "Orient")]
        [Column("ORIENT")]
        public short Orient { get; set; }

        [Display(Name = "Genret")]
        [Column("GENRET")]
        public short? Genret { get; set; }

        /// <summary>
        /// Htop, Hleft, Hright and Hbotto are single-precision float?, so they keep only about
        /// seven significant digits, and NULL stays distinct from 0.
        /// </summary>
        [Display(Name = "Htop")]
        [Column("HTOP")]
        public float? Htop { get; set; }

        [Display(Name = "Hleft")]
        [Column("HLEFT")]
        public float? Hleft { get; set; }

        [Display(Name = "Hright")]
        [Column("HRIGHT")]
        public float? Hright { get; set; }

        [Display(Name = "Hbotto")]
        [Column("HBOTTO")]
        public float? Hbotto { get; set; }

        /// <summary>
        /// Rptxml has no MaxLength, so only the column limits its length.
        /// </summary>
        [Display(Name = "Rptxml")]
        [Column("RPTXML")]
        public string Rptxml { get; set; }
    }
}
