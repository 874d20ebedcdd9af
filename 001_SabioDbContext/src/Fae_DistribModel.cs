#nullable disable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

/* Clase Modelo de FAE_DISTRIB;
 * Generador: Generador de SpeedyFrame(en python): gen_from_firebird.py & genClaves.py
 * Creado: 2026-05-29 16:05:07;
 * Comentarios: Plan de distribucion de la faena entre sucursales.
 */

using System;
namespace SabioDbContext
{
    /// <summary>
    /// This table is the header of a plan that distributes one slaughter (FAENA) across branches.
    /// Deleting the FAE_FAENAS row cascades to the plan, and from here to its FAE_DIST_DET lines.
    /// ESTADO starts as 'B' (draft) and can only be 'B' or 'C'. The column comment says that
    /// confirming with 'C' is what generates the distribution. FECPLA and FECCAR take CURRENT_DATE
    /// and CURRENT_TIMESTAMP from the server only when the insert omits them. Since both properties
    /// are non-nullable DateTime, an unset value from here is sent as DateTime.MinValue rather than
    /// left to the default. USUCAR may be null.
    /// </summary>
    [Table("FAE_DISTRIB")]
    [Descripcion("Plan de distribucion de una faena entre las sucursales.\nGEN: GEN_FAE_DISTRIB")]
    [ClavePrimaria("PK_FAE_DISTRIB")]
    [ClaveForanea("FK_FAE_DISTRIB_FAENA", "FAENA", "FAE_FAENAS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_DISTRIB_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_DISTRIB_FAENA", "FAENA")]
    [Chequeo("CK_FAE_DISTRIB_ESTADO", "CHECK (ESTADO IN ('B','C'))")]
    [SabioPkGenerator("GEN_FAE_DISTRIB")]
    public class Fae_DistribModel
    {

        #region ==== Propiedades ====

        /// <summary>
        /// Descripción: Numero autogenerado
        /// DB: NUMERO PK int NOT NULL
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Descripción: Faena origen del plan
        /// DB: FAENA int NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Faena")]
        [Column("FAENA")]
        [IsForeignKey(Tabla = "FAE_FAENAS", Campo = "NUMERO")]
        public int Faena { get; set; }

        /// <summary>
        /// Descripción: Fecpla
        /// DB: FECPLA date NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Fecpla")]
        [Column("FECPLA")]
        [Defecto("CURRENT_DATE")]
        public DateTime Fecpla { get; set; }

        /// <summary>
        /// Descripción: B=Borrador C=Confirmado genera el reparto
        /// DB: ESTADO char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [Firebird("CHAR(1)")]
        [Defecto("'B'")]
        public string Estado { get; set; }

        /// <summary>
        /// Descripción: Costo de flete total del plan
        /// DB: COSFLE numeric(18,4)
        /// </summary>
        [Display(Name = "Cosfle")]
        [Column("COSFLE")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Cosfle { get; set; }

        /// <summary>
        /// Descripción: Codigo de usuario
        /// DB: USUCAR smallint
        /// </summary>
        [Display(Name = "Usucar")]
        [Column("USUCAR")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usucar { get; set; }

        /// <summary>
        /// Descripción: Feccar
        /// DB: FECCAR NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Feccar")]
        [Column("FECCAR")]
        [Firebird("TIMESTAMP")]
        [Defecto("CURRENT_TIMESTAMP")]
        public DateTime Feccar { get; set; }

        #endregion
    }
}
