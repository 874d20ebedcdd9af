/*
 * Maps a SERIALES row, the header for a serial or lot of an article, tied to an account in
 * CUENTAS. NUMINT is the primary key, with GEN_SERIALES named as its generator, and CODART points
 * at ARTICULOS.CODIGO with update rule CASCADE. Three unique keys are declared: SERIAL alone,
 * CODART with SERIAL, and SERIAL with CODART and PROVEE.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es la cabecera de seriales y lotes.
    /// </summary>
    [Table("SERIALES")]
    [Descripcion(texto: "Es la cabecera de seriales y lotes.")]
    [ClavePrimaria("PK_SERIALES")]
    [ClaveUnica("UN_SERIALES_1", "SERIAL,CODART,PROVEE", Indice = "UNQ3_SERIALES")]
    [ClaveUnica("UN_SERIALES_2", "CODART,SERIAL", Indice = "UNQ2_SERIALES")]
    [ClaveUnica("UN_SERIALES_3", "SERIAL", Indice = "UNQ1_SERIALES")]
    [ClaveForanea("FK_SERIALES_CODART", "CODART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_SERIALES_PROVEE", "PROVEE", "CUENTAS", "NUMINT")]
    [Indice("IDX_SERIALES", "SERIAL")]
    [Indice("UN_SERIALES_2", "CODART,SERIAL")]
    [SabioPkGenerator("GEN_SERIALES")]

    public class SerialesModel
    {
        #region =================================================== Properties
        /// <summary>
        /// [Required] never fails on this Int32; an unset value is 0.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public Int32 Numint { get; set; }

        /// <summary>
        /// Nullable by type and not [Required]; the unique key UN_SERIALES_3 declares each SERIAL
        /// distinct across the table.
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Serial")]
        [Column("SERIAL")]
        public string Serial { get; set; }

        /// <summary>
        /// Same 20-character limit and ARTICULOS.CODIGO target as RubrosModel.Codart.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Codart { get; set; }

        /// <summary>
        /// Int32 and not nullable, so a row built without an account set carries 0 here.
        /// </summary>
        [Display(Name = "Provee")]
        [Column("PROVEE")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public Int32 Provee { get; set; }

        [Display(Name = "Gtacom")]
        [Column("GTACOM")]
        public Int16? Gtacom { get; set; }

        [Display(Name = "Gtavta")]
        [Column("GTAVTA")]
        public Int16? Gtavta { get; set; }

        /// <summary>
        /// Nullable, so it has three states: true, false and null.
        /// </summary>
        [Display(Name = "Es Lote")]
        [Column("ESLOTE")]
        [Descripcion(texto: "TIP:Boolean\nLBL:Es Lote")]
        public bool? Eslote { get; set; }

        [MaxLength(40)]
        [Display(Name = "Lote")]
        [Column("LOTE")]
        public string Lote { get; set; }

        [Display(Name = "Fecven")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        [MaxLength(40)]
        [Display(Name = "Gtin")]
        [Column("GTIN")]
        public string Gtin { get; set; }

        [MaxLength(40)]
        [Display(Name = "Serart")]
        [Column("SERART")]
        public string Serart { get; set; }

        [Display(Name = "Nummov")]
        [Column("NUMMOV")]
        public Int32? Nummov { get; set; }

        #endregion Properties
    }
}
