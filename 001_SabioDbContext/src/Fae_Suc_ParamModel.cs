/*
 * Maps the FAE_SUC_PARAM table, which holds one row of extra parameters for a DEPOSITOS entry
 * under its own NUMERO key. The class attributes declare the schema. DEPOSI is both a foreign key
 * to DEPOSITOS.NUMERO and a unique key, so a deposit has at most one parameter row. CODSUC has a
 * unique index, and each one-letter code column is limited by a CHECK constraint. Defaults,
 * lengths and allowed codes live only in the attributes, so changing a code means changing its
 * Defecto and its CHECK text together.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Parametros carnicos de cada boca, extension de DEPOSITOS.
    /// </summary>
    [Table("FAE_SUC_PARAM")]
    [Descripcion("Extension de DEPOSITOS con los atributos carnicos de cada boca: codigo, marca, zona, tipo de despacho y de cobro, tarifas.\nGEN: GEN_FAE_SUC_PARAM")]
    [ClavePrimaria("PK_FAE_SUC_PARAM")]
    [ClaveUnica("UQ_FAE_SUC_DEPOSI", "DEPOSI")]
    [ClaveForanea("FK_FAE_SUC_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
    [Indice("IDX_FAE_SUC_CODSUC", "CODSUC", Unico = true)]
    [Chequeo("CK_FAE_SUC_ACTIVO", "CHECK (ACTIVO IN ('S','N'))")]
    [Chequeo("CK_FAE_SUC_ESVIRT", "CHECK (ESVIRT IN ('S','N'))")]
    [Chequeo("CK_FAE_SUC_TIPCOB", "CHECK (TIPCOB IN ('K','G'))")]
    [Chequeo("CK_FAE_SUC_TIPDES", "CHECK (TIPDES IN ('C','G'))")]
    [Chequeo("CK_FAE_SUC_TRACAR", "CHECK (TRACAR IN ('S','N'))")]
    [SabioPkGenerator("GEN_FAE_SUC_PARAM")]
    public class Fae_Suc_ParamModel
    {
        /// <summary>
        /// NUMERO is bound to the generator GEN_FAE_SUC_PARAM by the class-level SabioPkGenerator
        /// attribute.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int32 Numero { get; set; }

        /// <summary>
        /// Int16, the same type as DEPOSITOS.NUMERO; UQ_FAE_SUC_DEPOSI rejects a second row for the
        /// same deposit.
        /// </summary>
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
        public Int16 Deposi { get; set; }

        /// <summary>
        /// The column is optional, but once set, IDX_FAE_SUC_CODSUC allows each code on only one
        /// row.
        /// </summary>
        [MaxLength(6)]
        [Display(Name = "Codsuc")]
        [Column("CODSUC")]
        public String Codsuc { get; set; }

        [MaxLength(30)]
        [Display(Name = "Marca")]
        [Column("MARCA")]
        public String Marca { get; set; }

        [MaxLength(30)]
        [Display(Name = "Zona")]
        [Column("ZONA")]
        public String Zona { get; set; }

        /// <summary>
        /// CK_FAE_SUC_TIPDES allows only 'C' or 'G'; the database default is 'C'.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tipdes")]
        [Column("TIPDES")]
        [Firebird("CHAR(1)")]
        [Defecto("'C'")]
        public String Tipdes { get; set; }

        /// <summary>
        /// CK_FAE_SUC_TIPCOB allows only 'K' or 'G'; the default is 'G'.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tipcob")]
        [Column("TIPCOB")]
        [Firebird("CHAR(1)")]
        [Defecto("'G'")]
        public String Tipcob { get; set; }

        /// <summary>
        /// Stored with four decimal places; the property is nullable in C# although the column
        /// defaults to 0.
        /// </summary>
        [Display(Name = "Prekm")]
        [Column("PREKM")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Prekm { get; set; }

        [Display(Name = "Prekg")]
        [Column("PREKG")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Prekg { get; set; }

        [Display(Name = "Distan")]
        [Column("DISTAN")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Distan { get; set; }

        /// <summary>
        /// An 'S' or 'N' flag checked by CK_FAE_SUC_TRACAR, with default 'S'.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tracar")]
        [Column("TRACAR")]
        [Firebird("CHAR(1)")]
        [Defecto("'S'")]
        public String Tracar { get; set; }

        /// <summary>
        /// An 'S' or 'N' flag checked by CK_FAE_SUC_ESVIRT, with default 'N'.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Esvirt")]
        [Column("ESVIRT")]
        [Firebird("CHAR(1)")]
        [Defecto("'N'")]
        public String Esvirt { get; set; }

        /// <summary>
        /// An 'S' or 'N' flag checked by CK_FAE_SUC_ACTIVO, with default 'S'.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Activo")]
        [Column("ACTIVO")]
        [Firebird("CHAR(1)")]
        [Defecto("'S'")]
        public String Activo { get; set; }
    }
}
