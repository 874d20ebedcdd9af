/*
 * Maps one row of FAE_PED_STOCK onto a property bag with no behaviour of its own. The class
 * attributes declare a key generated from GEN_FAE_PED_STOCK, a unique key, foreign keys to
 * ARTICULOS, DEPOSITOS, FAE_SEMANAS and USUARIOS, an index and two checks. The property attributes
 * map each column, mark the required ones and give declared defaults.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Only the FAE_SEMANAS foreign key cascades, so deleting a week removes its rows here. An
    /// insert that repeats an existing SEMANA, DEPOSI, ARTICU and DIAENT combination breaks the
    /// unique key, even when only Cantid differs.
    /// </summary>
    [Table("FAE_PED_STOCK")]
    [Descripcion("Pedido de una sucursal por un articulo puntual de stock, con dia de entrega elegido a mano.\nGEN: GEN_FAE_PED_STOCK")]
    [ClavePrimaria("PK_FAE_PED_STOCK")]
    [ClaveUnica("UQ_FAE_PEDSTK", "SEMANA,DEPOSI,ARTICU,DIAENT")]
    [ClaveForanea("FK_FAE_PEDSTK_ARTICU", "ARTICU", "ARTICULOS", "CODIGO")]
    [ClaveForanea("FK_FAE_PEDSTK_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
    [ClaveForanea("FK_FAE_PEDSTK_SEMANA", "SEMANA", "FAE_SEMANAS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_PEDSTK_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_PEDSTK_SEM", "SEMANA,ARTICU")]
    [Chequeo("CK_FAE_PEDSTK_CANTID", "CHECK (CANTID >= 0)")]
    [Chequeo("CK_FAE_PEDSTK_DIAENT", "CHECK (DIAENT BETWEEN 1 AND 5)")]
    [SabioPkGenerator("GEN_FAE_PED_STOCK")]
    public class Fae_Ped_StockModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        [Required]
        [Display(Name = "Semana")]
        [Column("SEMANA")]
        [IsForeignKey(Tabla = "FAE_SEMANAS", Campo = "NUMERO")]
        public int Semana { get; set; }
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
        public short Deposi { get; set; }
        [Required]
        [MaxLength(20)]
        [Display(Name = "Articu")]
        [Column("ARTICU")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Articu { get; set; }
        /// <summary>
        /// Zero passes the declared CANTID check, but -1 does not.
        /// </summary>
        [Required]
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Defecto("0")]
        public int Cantid { get; set; }
        /// <summary>
        /// The declared check allows 1 to 5, so the short default of 0 on a new instance fails
        /// unless Diaent is set.
        /// </summary>
        [Required]
        [Display(Name = "Diaent")]
        [Column("DIAENT")]
        public short Diaent { get; set; }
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
