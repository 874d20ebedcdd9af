/*
 * Maps FAE_TROPAS, the series and troops recorded within a FAE_FAENAS row. Several rows may point
 * to the same faena, and IDX_FAE_TROPAS_FAENA indexes that column. Deleting the parent faena
 * cascades to these rows, and NUMERO comes from GEN_FAE_TROPAS.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Series y tropas dentro de una faena.
    /// </summary>
    [Table("FAE_TROPAS")]
    [Descripcion("Series y tropas dentro de una faena. Una faena puede tener varias.\nGEN: GEN_FAE_TROPAS")]
    [ClavePrimaria("PK_FAE_TROPAS")]
    [ClaveForanea("FK_FAE_TROPAS_FAENA", "FAENA", "FAE_FAENAS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_TROPAS_PRODUC", "PRODUC", "CUENTAS", "NUMINT")]
    [Indice("IDX_FAE_TROPAS_FAENA", "FAENA")]
    [SabioPkGenerator("GEN_FAE_TROPAS")]
    public class Fae_TropasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int32 Numero { get; set; }

        /// <summary>
        /// A required link to FAE_FAENAS.NUMERO; because the delete rule is CASCADE, these rows
        /// disappear with their faena.
        /// </summary>
        [Required]
        [Display(Name = "Faena")]
        [Column("FAENA")]
        [IsForeignKey(Tabla = "FAE_FAENAS", Campo = "NUMERO")]
        public Int32 Faena { get; set; }

        [MaxLength(15)]
        [Display(Name = "Serie")]
        [Column("SERIE")]
        public String Serie { get; set; }

        [MaxLength(15)]
        [Display(Name = "Tropa")]
        [Column("TROPA")]
        public String Tropa { get; set; }

        /// <summary>
        /// Nullable, so a row may have no linked account; when set, the value must exist in
        /// CUENTAS.NUMINT.
        /// </summary>
        [Display(Name = "Produc")]
        [Column("PRODUC")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public Int32? Produc { get; set; }

        [Display(Name = "Cabeza")]
        [Column("CABEZA")]
        [Defecto("0")]
        public Int32? Cabeza { get; set; }

        /// <summary>
        /// Stored with four decimal places; the database fills in 0 when no value is given.
        /// </summary>
        [Display(Name = "Kgvivo")]
        [Column("KGVIVO")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Kgvivo { get; set; }
    }
}
