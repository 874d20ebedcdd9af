using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es el detalle de articulos que participaron de un comprobante contable. tiene realcion con el detalle del asiento.
    /// </summary>
    [Table("DETMOVCONTABLES")]
    [Descripcion("Es el detalle de articulos que participaron de un comprobante contable. tiene realcion con el detalle del asiento.")]
    [ClavePrimaria("PK_DETMOVCONTABLES")]
    [ClaveForanea("FK_DETMOVCONTABLES_ASIENT", "ASIENT", "MOVCONTABLES", "ASIENT")]
    [ClaveForanea("FK_DETMOVCONTABLES_ASIREG", "ASIENT,REGLON", "DETASIENTOS", "NUMERO,REGLON")]
    [ClaveForanea("FK_DETMOVCONTABLES_CODART", "CODART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_DETMOVCONTABLES_CTRASI", "CTRASI,CTRREG", "DETMOVCONTABLES", "ASIENT,REGLON")]
    [ClaveForanea("FK_DETMOVCONTABLES_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
    [ClaveForanea("FK_DETMOVCONTABLES_LISPRE", "LISPRE", "LISTAPRECIOS", "NUMERO")]
    [ClaveForanea("FK_DETMOVCONTABLES_UBICAR", "UBICAR", "UBICACIONES_ART", "NUMERO")]
    [Indice("DETMOVCONTABLES_LIQPRO", "LIQPRO")]
    [Indice("IDX_DETMOVCONTABLES_AFESTK", "AFESTK")]
    [Indice("IDX_DETMOVCONTABLES_CPRSTK", "CPRSTK")]
    [Indice("IDX_DETMOVCONTABLES_DESCPR", "DESCPR")]
    [Indice("IDX_DETMOVCONTABLES_FECSTK", "FECSTK")]
    public class DetmovcontablesModel
    {

        /// <summary>
        /// Asiento
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
        public int Asient { get; set; } // ASIENT

        
        /// <summary>
        /// Reglon
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        [IsForeignKey(Tabla = "DETASIENTOS", Campo = "REGLON")]
        public short Reglon { get; set; } // REGLON

        
        /// <summary>
        /// Cantid
        /// </summary>
        [Required]
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Firebird("MONTOS")]
        public decimal Cantid { get; set; } // CANTID

        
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
        /// Descue
        /// </summary>
        [Display(Name = "Descue")]
        [Column("DESCUE")]
        [Firebird("TASAS")]
        public decimal? Descue { get; set; } // DESCUE

        
        /// <summary>
        /// Iva
        /// </summary>
        [Display(Name = "Iva")]
        [Column("IVA")]
        [Firebird("PORCENTAJES")]
        public decimal? Iva { get; set; } // IVA

        
        /// <summary>
        /// Ctrasi
        /// </summary>
        [Display(Name = "Ctrasi")]
        [Column("CTRASI")]
        [Descripcion("DES: CTRASI y CTRREG apuntan a otro registro de la tabla cuando por regla hay aplicaciones entre contables, sino es el mismo ASIENT,REGLON.")]
        [IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "ASIENT")]
        public int Ctrasi { get; set; } // CTRASI

        
        /// <summary>
        /// Ctrreg
        /// </summary>
        [Display(Name = "Ctrreg")]
        [Column("CTRREG")]
        [Descripcion("DES: CTRASI y CTRREG apuntan a otro registro de la tabla cuando por regla hay aplicaciones entre contables, sino es el mismo ASIENT,REGLON.")]
        [IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "REGLON")]
        public short Ctrreg { get; set; } // CTRREG

        
        /// <summary>
        /// Strdes
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Strdes")]
        [Column("STRDES")]
        public string Strdes { get; set; } // STRDES

        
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
        /// Noimpr
        /// </summary>
        [Display(Name = "Noimpr")]
        [Column("NOIMPR")]
        public short? Noimpr { get; set; } // NOIMPR

        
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
        /// Liqpro
        /// </summary>
        [Display(Name = "Liqpro")]
        [Column("LIQPRO")]
        public int? Liqpro { get; set; } // LIQPRO

        
        /// <summary>
        /// Comisi
        /// </summary>
        [Display(Name = "Comisi")]
        [Column("COMISI")]
        [Firebird("PORCENTAJES")]
        public decimal? Comisi { get; set; } // COMISI

        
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
        /// Valadi
        /// </summary>
        [Display(Name = "Valadi")]
        [Column("VALADI")]
        [Firebird("MONTOS")]
        public decimal? Valadi { get; set; } // VALADI

        
        /// <summary>
        /// Regpad
        /// </summary>
        [Display(Name = "Regpad")]
        [Column("REGPAD")]
        public short? Regpad { get; set; } // REGPAD

        
        /// <summary>
        /// Eshijo
        /// </summary>
        [Display(Name = "Eshijo")]
        [Column("ESHIJO")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Eshijo { get; set; } // ESHIJO

        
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

        [Display(Name = "Arnused")]
        [Column("ARNUSED")]
        public string Arnused { get; set; }

        [Display(Name = "Nrooti")]
        [Column("NROOTI")]
        public int? Nrooti { get; set; }

        [Display(Name = "Conemi")]
        [Column("CONEMI")]
        public bool Conemi { get; set; }

        [Display(Name = "Nrodoc")]
        [Column("NRODOC")]
        public int? Nrodoc { get; set; }

        [Display(Name = "Nroser")]
        [Column("NROSER")]
        public int? Nroser { get; set; }

        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public int Cuenta { get; set; }

        /// <summary>
        /// Concepto del renglón (GOTICONCEPTOS.NUMINT).
        /// </summary>
        [Display(Name = "Concep")]
        [Column("CONCEP")]
        public int Concep { get; set; }
	}

}
