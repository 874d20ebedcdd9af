using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Pedido de una sucursal para una faena planificada, con las seis presentaciones.
    /// GEN: GEN_FAE_PEDIDOS
    /// </summary>
    [Table("FAE_PEDIDOS")]
    [Descripcion("Pedido de una sucursal para una faena planificada, con las seis presentaciones.\nGEN: GEN_FAE_PEDIDOS")]


    [ClavePrimaria("PK_FAE_PEDIDOS")]


    [ClaveUnica("UQ_FAE_PEDIDOS_PLANDEP", "PLANFA,DEPOSI")]
    [ClaveForanea("FK_FAE_PEDIDOS_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
    [ClaveForanea("FK_FAE_PEDIDOS_PLANFA", "PLANFA", "FAE_PLAN_FAENA", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_PEDIDOS_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_FAE_PEDIDOS_USUMOD", "USUMOD", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_PEDIDOS_DEPOSI", "DEPOSI")]
    [Chequeo("CK_FAE_PED_CARE", "CHECK (COSTIL = 0 OR CARECH + CARESH = COSTIL)")]
    [Chequeo("CK_FAE_PED_COSTPUL", "CHECK ((COSTIL = 0 AND PULPAS = 0) OR COSTIL = PULPAS)")]
    [Chequeo("CK_FAE_PED_ESVIRT", "CHECK (ESVIRT IN ('S','N'))")]
    [Chequeo("CK_FAE_PED_MULT3", "CHECK (ESVIRT = 'S' OR\n         (MOD(MEDENT,3)=0 AND MOD(CUARTE,3)=0 AND MOD(COSTIL,3)=0 AND MOD(PULPAS,3)=0))")]
    [Chequeo("CK_FAE_PED_NONEG", "CHECK (MEDENT>=0 AND CUARTE>=0 AND COSTIL>=0 AND PULPAS>=0 AND CARECH>=0 AND CARESH>=0)")]
    [Chequeo("CK_FAE_PED_PROMAN", "CHECK (PROMAN IN ('S','N'))")]

    [SabioPkGenerator("GEN_FAE_PEDIDOS")]
    public class Fae_PedidosModel
    {
        /// <summary>
        /// PRIMARYKEY
        /// </summary>
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [IsPrimaryKey]
        public int Numero { get; set; }

        /// <summary>
        /// Planfa
        /// </summary>
        [Required]
        [Display(Name = "Planfa")]
        [Column("PLANFA")]
        [IsForeignKey(Tabla = "FAE_PLAN_FAENA", Campo = "NUMERO")]
        public int Planfa { get; set; }

        /// <summary>
        /// Deposi
        /// </summary>
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
        public short Deposi { get; set; }

        /// <summary>
        /// Medent
        /// </summary>
        [Required]
        [Display(Name = "Medent")]
        [Column("MEDENT")]
        [Defecto("0")]
        public int Medent { get; set; }

        /// <summary>
        /// Cuarte
        /// </summary>
        [Required]
        [Display(Name = "Cuarte")]
        [Column("CUARTE")]
        [Defecto("0")]
        public int Cuarte { get; set; }

        /// <summary>
        /// Costil
        /// </summary>
        [Required]
        [Display(Name = "Costil")]
        [Column("COSTIL")]
        [Defecto("0")]
        public int Costil { get; set; }

        /// <summary>
        /// Pulpas
        /// </summary>
        [Required]
        [Display(Name = "Pulpas")]
        [Column("PULPAS")]
        [Defecto("0")]
        public int Pulpas { get; set; }

        /// <summary>
        /// Carech
        /// </summary>
        [Required]
        [Display(Name = "Carech")]
        [Column("CARECH")]
        [Defecto("0")]
        public int Carech { get; set; }

        /// <summary>
        /// Caresh
        /// </summary>
        [Required]
        [Display(Name = "Caresh")]
        [Column("CARESH")]
        [Defecto("0")]
        public int Caresh { get; set; }

        /// <summary>
        /// Medtot
        /// </summary>
        [Required]
        [Display(Name = "Medtot")]
        [Column("MEDTOT")]
        [Defecto("0")]
        public int Medtot { get; set; }

        /// <summary>
        /// Proman
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Proman")]
        [Column("PROMAN")]
        [Firebird("CHAR(1)")]
        [Defecto("'N'")]
        public string Proman { get; set; }

        /// <summary>
        /// Usucar
        /// </summary>
        [Display(Name = "Usucar")]
        [Column("USUCAR")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usucar { get; set; }

        /// <summary>
        /// Feccar
        /// </summary>
        [Required]
        [Display(Name = "Feccar")]
        [Column("FECCAR")]
        [Firebird("TIMESTAMP")]
        [Defecto("CURRENT_TIMESTAMP")]
        public DateTime Feccar { get; set; }

        /// <summary>
        /// Usumod
        /// </summary>
        [Display(Name = "Usumod")]
        [Column("USUMOD")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usumod { get; set; }

        /// <summary>
        /// Fecmod
        /// </summary>
        [Display(Name = "Fecmod")]
        [Column("FECMOD")]
        [Firebird("TIMESTAMP")]
        public DateTime? Fecmod { get; set; }

        /// <summary>
        /// Esvirt
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Esvirt")]
        [Column("ESVIRT")]
        [Firebird("CHAR(1)")]
        [Defecto("'N'")]
        public string Esvirt { get; set; }
    }
}
