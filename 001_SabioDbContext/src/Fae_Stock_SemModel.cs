/*
 * Maps one row of FAE_STOCK_SEM, keyed from GEN_FAE_STOCK_SEM and deleted with its FAE_SEMANAS
 * row. A row refers to either one Articu or one Catcol letter, never both. It carries the integer
 * figures Stkrem, Medpro, Totdis, Pedido and Saldo, plus Ordcas and Depcas.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext
{
    [Table("FAE_STOCK_SEM")]
    [Descripcion("Stock semanal por articulo o categoria colgada. Las colgadas encadenan su disponible en cascada.\nGEN: GEN_FAE_STOCK_SEM")]
    [ClavePrimaria("PK_FAE_STOCK_SEM")]
    [ClaveForanea("FK_FAE_STKSEM_ARTICU", "ARTICU", "ARTICULOS", "CODIGO")]
    [ClaveForanea("FK_FAE_STKSEM_SEMANA", "SEMANA", "FAE_SEMANAS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_STKSEM_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_STKSEM_SEM", "SEMANA")]
    [Chequeo("CK_FAE_STKSEM_CATCOL", "CHECK (CATCOL IS NULL OR CATCOL IN ('M','Q','C','H','P'))")]
    [Chequeo("CK_FAE_STKSEM_DEPCAS", "CHECK (DEPCAS IS NULL OR DEPCAS IN ('M','Q','C','H','P'))")]
    [Chequeo("CK_FAE_STKSEM_XOR", "CHECK ((ARTICU IS NOT NULL AND CATCOL IS NULL) OR (ARTICU IS NULL AND CATCOL IS NOT NULL))")]
    [SabioPkGenerator("GEN_FAE_STOCK_SEM")]
    public class Fae_Stock_SemModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// The only index is on SEMANA and no unique key is declared, so the schema does not block
        /// two rows for the same week and Articu.
        /// </summary>
        [Required]
        [Display(Name = "Semana")]
        [Column("SEMANA")]
        [IsForeignKey(Tabla = "FAE_SEMANAS", Campo = "NUMERO")]
        public int Semana { get; set; }
        /// <summary>
        /// Nullable here, unlike the Articu in FAE_PED_STOCK, because a Catcol row leaves it null.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Articu")]
        [Column("ARTICU")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Articu { get; set; }
        /// <summary>
        /// Exactly one of ARTICU and CATCOL must be set. Articu 'X' with Catcol null passes, and
        /// Catcol 'M' with Articu null passes, but both null or both set fail the declared check.
        /// </summary>
        [MaxLength(1)]
        [Display(Name = "Catcol")]
        [Column("CATCOL")]
        [Firebird("CHAR(1)")]
        public string Catcol { get; set; }
        [Required]
        [Display(Name = "Ordcas")]
        [Column("ORDCAS")]
        [Defecto("0")]
        public short Ordcas { get; set; }
        /// <summary>
        /// Depcas takes the same letters as Catcol (M, Q, C, H or P) or null, but it is not part of
        /// the exactly-one rule.
        /// </summary>
        [MaxLength(1)]
        [Display(Name = "Depcas")]
        [Column("DEPCAS")]
        [Firebird("CHAR(1)")]
        public string Depcas { get; set; }
        /// <summary>
        /// Stkrem, Medpro, Totdis, Pedido and Saldo are non-nullable with a declared default of 0.
        /// No check declared here relates them to each other or forbids negatives.
        /// </summary>
        [Required]
        [Display(Name = "Stkrem")]
        [Column("STKREM")]
        [Defecto("0")]
        public int Stkrem { get; set; }
        [Required]
        [Display(Name = "Medpro")]
        [Column("MEDPRO")]
        [Defecto("0")]
        public int Medpro { get; set; }
        [Required]
        [Display(Name = "Totdis")]
        [Column("TOTDIS")]
        [Defecto("0")]
        public int Totdis { get; set; }
        [Required]
        [Display(Name = "Pedido")]
        [Column("PEDIDO")]
        [Defecto("0")]
        public int Pedido { get; set; }
        [Required]
        [Display(Name = "Saldo")]
        [Column("SALDO")]
        [Defecto("0")]
        public int Saldo { get; set; }
        [Display(Name = "Usucar")]
        [Column("USUCAR")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usucar { get; set; }
        [Required]
        [Display(Name = "Feccar")]
        [Column("FECCAR")]
        [Firebird("TIMESTAMP")]
        [Defecto("CURRENT_TIMESTAMP")]
        public DateTime Feccar { get; set; }
    }
}
