using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es el detalle de articulos de los comprobantes no contables.
    /// </summary>
    [Table("DETMOVNOCONART")]
    [Descripcion("Es el detalle de articulos de los comprobantes no contables.")]
    [ClavePrimaria("PK_DETMOVNOCONART")]
    [ClaveForanea("FK_DETMOVNOCONART_CENCOS", "CENCOS", "CENTROS_COSTO", "NUMERO")]
    [ClaveForanea("FK_DETMOVNOCONART_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
    [ClaveForanea("FK_DETMOVNOCONART_LISPRE", "LISPRE", "LISTAPRECIOS", "NUMERO")]
    [ClaveForanea("FK_DETMOVNOCONART_UBICAR", "UBICAR", "UBICACIONES_ART", "NUMERO")]
    [ClaveForanea("FK_DETMOVNO_CODART", "CODART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_DETMOVNO_REFERENCE_DETMOVNO", "CTRCOM", "DETMOVNOCONART", "NUMINT")]
    [ClaveForanea("FK_DETMOVNO_REFERENCE_MOVNOCON", "NUMERO", "MOVNOCONTABLES", "NUMINT", AlBorrar = "CASCADE")]
    [Indice("IDX_DETMOVNOCONART_AFESTK", "AFESTK")]
    [Indice("IDX_DETMOVNOCONART_CPRSTK", "CPRSTK")]
    [Indice("IDX_DETMOVNOCONART_DESCPR", "DESCPR")]
    [Indice("IDX_DETMOVNOCONART_FECSTK", "FECSTK")]
    [SabioPkGenerator("GEN_DETMOVNOCONART")]
    public class DetmovnoconartModel
    {

        /// <summary>
        /// Numint
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; } // NUMINT

        
        /// <summary>
        /// Numero
        /// </summary>
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [IsForeignKey(Tabla = "MOVNOCONTABLES", Campo = "NUMINT")]
        public int Numero { get; set; } // NUMERO

        
        /// <summary>
        /// Orden
        /// </summary>
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public short? Orden { get; set; } // ORDEN

        
        /// <summary>
        /// Cantid
        /// </summary>
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Firebird("MONTOS")]
        public decimal? Cantid { get; set; } // CANTID

        
        /// <summary>
        /// Codart
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Codart { get; set; } // CODART

        
        /// <summary>
        /// Descri
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; } // DESCRI

        
        /// <summary>
        /// Preuni
        /// </summary>
        [Display(Name = "Preuni")]
        [Column("PREUNI")]
        [Firebird("MONTOS6")]
        public decimal? Preuni { get; set; } // PREUNI

        
        /// <summary>
        /// Fecent
        /// </summary>
        [Display(Name = "Fecent")]
        [Column("FECENT")]
        public DateTime? Fecent { get; set; } // FECENT

        
        /// <summary>
        /// Ctrcom
        /// </summary>
        [Required]
        [Display(Name = "Ctrcom")]
        [Column("CTRCOM")]
        [Descripcion("DES:Es el id de otra linea que apunta cuando se aplican por reglas dos comprobantes no contables. Sino es el NUMINT.")]
        [IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
        public int Ctrcom { get; set; } // CTRCOM

        
        /// <summary>
        /// Cencos
        /// </summary>
        [Required]
        [Display(Name = "Cencos")]
        [Column("CENCOS")]
        [IsForeignKey(Tabla = "CENTROS_COSTO", Campo = "NUMERO")]
        public short Cencos { get; set; } // CENCOS

        
        /// <summary>
        /// Iva
        /// </summary>
        [Display(Name = "Iva")]
        [Column("IVA")]
        [Firebird("PORCENTAJES")]
        public decimal? Iva { get; set; } // IVA

        
        /// <summary>
        /// Descue
        /// </summary>
        [Display(Name = "Descue")]
        [Column("DESCUE")]
        [Firebird("MONTOS6")]
        public decimal? Descue { get; set; } // DESCUE

        
        /// <summary>
        /// Tara
        /// </summary>
        [Display(Name = "Tara")]
        [Column("TARA")]
        [Firebird("MONTOS")]
        public decimal? Tara { get; set; } // TARA

        
        /// <summary>
        /// Strdes
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Strdes")]
        [Column("STRDES")]
        public string Strdes { get; set; } // STRDES

        
        /// <summary>
        /// Eshijo
        /// </summary>
        [Display(Name = "Eshijo")]
        [Column("ESHIJO")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Eshijo { get; set; } // ESHIJO

        
        /// <summary>
        /// Gtacom
        /// </summary>
        [Display(Name = "Gtacom")]
        [Column("GTACOM")]
        public short? Gtacom { get; set; } // GTACOM

        
        /// <summary>
        /// Gtavta
        /// </summary>
        [Display(Name = "Gtavta")]
        [Column("GTAVTA")]
        public short? Gtavta { get; set; } // GTAVTA

        
        /// <summary>
        /// Nrodes
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Nrodes")]
        [Column("NRODES")]
        public string Nrodes { get; set; } // NRODES

        
        /// <summary>
        /// Cosrep
        /// </summary>
        [Display(Name = "Cosrep")]
        [Column("COSREP")]
        [Firebird("MONTOS")]
        public decimal? Cosrep { get; set; } // COSREP

        
        /// <summary>
        /// Presen
        /// </summary>
        [Display(Name = "Presen")]
        [Column("PRESEN")]
        [Firebird("MONTOS")]
        public decimal? Presen { get; set; } // PRESEN

        
        /// <summary>
        /// Impint
        /// </summary>
        [Display(Name = "Impint")]
        [Column("IMPINT")]
        [Firebird("TASAS")]
        public decimal? Impint { get; set; } // IMPINT

        
        /// <summary>
        /// Tranid
        /// </summary>
        [Display(Name = "Tranid")]
        [Column("TRANID")]
        public int? Tranid { get; set; } // TRANID

        
        /// <summary>
        /// Comisi
        /// </summary>
        [Display(Name = "Comisi")]
        [Column("COMISI")]
        [Firebird("PORCENTAJES")]
        public decimal? Comisi { get; set; } // COMISI

        
        /// <summary>
        /// Prepar
        /// </summary>
        [Display(Name = "Prepar")]
        [Column("PREPAR")]
        [Firebird("MONTOS")]
        public decimal? Prepar { get; set; } // PREPAR

        
        /// <summary>
        /// Priori
        /// </summary>
        [Display(Name = "Priori")]
        [Column("PRIORI")]
        public short? Priori { get; set; } // PRIORI

        
        /// <summary>
        /// Lispre
        /// </summary>
        [Required]
        [Display(Name = "Lispre")]
        [Column("LISPRE")]
        [Defecto("1")]
        [IsForeignKey(Tabla = "LISTAPRECIOS", Campo = "NUMERO")]
        public short Lispre { get; set; } // LISPRE

        
        /// <summary>
        /// Ajuste
        /// </summary>
        [Display(Name = "Ajuste")]
        [Column("AJUSTE")]
        [Firebird("MONTOS")]
        public decimal? Ajuste { get; set; } // AJUSTE

        
        /// <summary>
        /// Valadi
        /// </summary>
        [Display(Name = "Valadi")]
        [Column("VALADI")]
        [Firebird("MONTOS")]
        public decimal? Valadi { get; set; } // VALADI

        
        /// <summary>
        /// Noimpr
        /// </summary>
        [Display(Name = "Noimpr")]
        [Column("NOIMPR")]
        public short? Noimpr { get; set; } // NOIMPR

        
        /// <summary>
        /// Numpad
        /// </summary>
        [Display(Name = "Numpad")]
        [Column("NUMPAD")]
        public int? Numpad { get; set; } // NUMPAD

        
        /// <summary>
        /// Peso
        /// </summary>
        [Display(Name = "Peso")]
        [Column("PESO")]
        [Firebird("MONTOS")]
        public decimal? Peso { get; set; } // PESO

        
        /// <summary>
        /// Ubicar
        /// </summary>
        [Required]
        [Display(Name = "Ubicar")]
        [Column("UBICAR")]
        [Defecto("1")]
        [IsForeignKey(Tabla = "UBICACIONES_ART", Campo = "NUMERO")]
        public int Ubicar { get; set; } // UBICAR

        
        /// <summary>
        /// Estado
        /// </summary>
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public short? Estado { get; set; } // ESTADO

        
        /// <summary>
        /// Usuari
        /// </summary>
        [Display(Name = "Usuari")]
        [Column("USUARI")]
        public short? Usuari { get; set; } // USUARI

        
        /// <summary>
        /// Afestk
        /// </summary>
        [Required]
        [Display(Name = "Afestk")]
        [Column("AFESTK")]
        [Defecto("0")]
        public short Afestk { get; set; } // AFESTK

        
        /// <summary>
        /// Deposi
        /// </summary>
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        [Defecto("1")]
        [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
        public short Deposi { get; set; } // DEPOSI

        
        /// <summary>
        /// Fecstk
        /// </summary>
        [Display(Name = "Fecstk")]
        [Column("FECSTK")]
        public DateTime? Fecstk { get; set; } // FECSTK

        
        /// <summary>
        /// Cprstk
        /// </summary>
        [Required]
        [Display(Name = "Cprstk")]
        [Column("CPRSTK")]
        [Defecto("0")]
        public short Cprstk { get; set; } // CPRSTK

        
        /// <summary>
        /// Descpr
        /// </summary>
        [Required]
        [Display(Name = "Descpr")]
        [Column("DESCPR")]
        [Defecto("0")]
        public short Descpr { get; set; } // DESCPR

        
        /// <summary>
        /// Canhis
        /// </summary>
        [Display(Name = "Canhis")]
        [Column("CANHIS")]
        [Firebird("MONTOS")]
        public decimal? Canhis { get; set; } // CANHIS


	}

}
