#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

/* Clase Modelo de FAE_DESP_DET;
 * Generador: Generador de SpeedyFrame(en python): gen_from_firebird.py & genClaves.py
 * Creado: 2026-05-29 16:05:07;
 * Comentarios: Desposte desglosado por articulo.
 */

namespace SabioDbContext
{
    [Table("FAE_DESP_DET")]
    [Descripcion("Ingresos y egresos del desposte por articulo. Los ingresos van por correlativo de media; los egresos por corte producido.\nGEN: GEN_FAE_DESP_DET")]
    [ClavePrimaria("PK_FAE_DESP_DET")]
    [ClaveForanea("FK_FAE_DESP_DET_ARTICU", "ARTICU", "ARTICULOS", "CODIGO")]
    [ClaveForanea("FK_FAE_DESP_DET_DESPOS", "DESPOS", "FAE_DESPOSTE", "NUMERO", AlBorrar = "CASCADE")]
    [Indice("IDX_FAE_DESP_DET_DESPOS", "DESPOS,TIPO")]
    [Chequeo("CK_FAE_DESP_DET_ESSUBP", "CHECK (ESSUBP IN ('S','N'))")]
    [Chequeo("CK_FAE_DESP_DET_TIPO", "CHECK (TIPO IN ('I','E'))")]
    [Chequeo("CK_FAE_DESP_DET_TIPPRO", "CHECK (TIPPRO IS NULL OR TIPPRO IN ('N1','N2','N3'))")]
    [SabioPkGenerator("GEN_FAE_DESP_DET")]
    public class Fae_Desp_DetModel
    {

        #region ==== Propiedades ====

        /// <summary>
        /// Descripción: Ingreso o egreso
        /// DB: NUMERO PK int NOT NULL
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Descripción: Desposte.
        /// DB: DESPOS int NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Despos")]
        [Column("DESPOS")]
        [IsForeignKey(Tabla = "FAE_DESPOSTE", Campo = "NUMERO")]
        public int Despos { get; set; }

        /// <summary>
        /// Descripción: I=Ingreso por media; E=Egreso por corte.
        /// DB: TIPO char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Firebird("CHAR(1)")]
        public string Tipo { get; set; }

        /// <summary>
        /// Descripción: Codigo de referencia
        /// DB: ARTICU varchar(20)
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Articu")]
        [Column("ARTICU")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Articu { get; set; }

        /// <summary>
        /// Descripción: Cuarto del ingreso
        /// DB: CUARTO varchar(15)
        /// </summary>
        [MaxLength(15)]
        [Display(Name = "Cuarto")]
        [Column("CUARTO")]
        public string Cuarto { get; set; }

        /// <summary>
        /// Descripción: Correlativo de media del ingreso (Sitma).
        /// DB: CORREF int
        /// </summary>
        [Display(Name = "Corref")]
        [Column("CORREF")]
        public int? Corref { get; set; }

        /// <summary>
        /// Descripción: Kilos
        /// DB: KILOS numeric(18,4)
        /// </summary>
        [Display(Name = "Kilos")]
        [Column("KILOS")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Kilos { get; set; }

        /// <summary>
        /// Descripción: Cajas
        /// DB: CAJAS int
        /// </summary>
        [Display(Name = "Cajas")]
        [Column("CAJAS")]
        [Defecto("0")]
        public int? Cajas { get; set; }

        /// <summary>
        /// Descripción: Tipo de bolsa
        /// DB: TIPBOL varchar(15)
        /// </summary>
        [MaxLength(15)]
        [Display(Name = "Tipbol")]
        [Column("TIPBOL")]
        public string Tipbol { get; set; }

        /// <summary>
        /// Descripción: Ej: 20 o 40
        /// DB: UNIBOL int
        /// </summary>
        [Display(Name = "Unibol")]
        [Column("UNIBOL")]
        [Defecto("0")]
        public int? Unibol { get; set; }

        /// <summary>
        /// Descripción: Tipo de producto (ingreso): N1,N2,N3
        /// DB: TIPPRO char(2)
        /// </summary>
        [MaxLength(2)]
        [Display(Name = "Tippro")]
        [Column("TIPPRO")]
        [Firebird("CHAR(2)")]
        public string Tippro { get; set; }

        /// <summary>
        /// Descripción: S=Es sub-producto
        /// DB: ESSUBP char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Essubp")]
        [Column("ESSUBP")]
        [Firebird("CHAR(1)")]
        [Defecto("'N'")]
        public string Essubp { get; set; }

        /// <summary>
        /// Descripción: kilos de egreso
        /// DB: MOKG numeric(18,4)
        /// </summary>
        [Display(Name = "Mokg")]
        [Column("MOKG")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Mokg { get; set; }

        /// <summary>
        /// Descripción: Precio x kg Bolsa
        /// DB: BOLARS numeric(18,4)
        /// </summary>
        [Display(Name = "Bolars")]
        [Column("BOLARS")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Bolars { get; set; }

        /// <summary>
        /// Descripción: Precio x caja Caja=CAJAS x costo por caja
        /// DB: CAJARS numeric(18,4)
        /// </summary>
        [Display(Name = "Cajars")]
        [Column("CAJARS")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0                       -- costo cajas $ = CAJAS x costo por caja")]
        public decimal? Cajars { get; set; }

        #endregion
    }
}
