#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

/* Clase Modelo de FAE_DIST_DET;
 * Generador: Generador de SpeedyFrame(en python): gen_from_firebird.py & genClaves.py
 * Creado: 2026-05-29 16:05:07;
 * Comentarios: Trozos de la asignacion: sucursal por articulo por kilos.
 */

namespace SabioDbContext
{
    /// <summary>
    /// Each line assigns kilos of one article to one branch (DEPOSI) within a plan. A plan's lines
    /// are removed when the plan is deleted, and the plan is removed when its slaughter is deleted.
    /// Both steps cascade. Nothing here makes (DISTRI, DEPOSI, ARTICU) unique, so the same branch
    /// and article can appear on several lines. ARTICU is nullable, and DENOMI carries the product
    /// name separately. TIPDES only allows 'G' (taken from dispatch) or 'C' (taken from the cold
    /// room), and it defaults to 'C'. COSFLE is the freight for this shipment, while the header's
    /// COSFLE is the plan total. No constraint ties the two together.
    /// </summary>
    [Table("FAE_DIST_DET")]
    [Descripcion("Detalle del plan de distribucion: sucursal por producto por kilos asignados.\nGEN: GEN_FAE_DIST_DET")]
    [ClavePrimaria("PK_FAE_DIST_DET")]
    [ClaveForanea("FK_FAE_DIST_DET_ARTICU", "ARTICU", "ARTICULOS", "CODIGO")]
    [ClaveForanea("FK_FAE_DIST_DET_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
    [ClaveForanea("FK_FAE_DIST_DET_DISTRI", "DISTRI", "FAE_DISTRIB", "NUMERO", AlBorrar = "CASCADE")]
    [Indice("IDX_FAE_DIST_DET_DISTRI", "DISTRI")]
    [Chequeo("CK_FAE_DIST_DET_TIPDES", "CHECK (TIPDES IN ('G','C'))")]
    [SabioPkGenerator("GEN_FAE_DIST_DET")]
    public class Fae_Dist_DetModel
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
        /// Descripción: Plan padre
        /// DB: DISTRI int NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Distri")]
        [Column("DISTRI")]
        [IsForeignKey(Tabla = "FAE_DISTRIB", Campo = "NUMERO")]
        public int Distri { get; set; }

        /// <summary>
        /// Descripción: Sucursal destino
        /// DB: DEPOSI smallint NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
        public short Deposi { get; set; }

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
        /// Descripción: Denominacion del producto asignado
        /// DB: DENOMI varchar(60)
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Denomi")]
        [Column("DENOMI")]
        public string Denomi { get; set; }

        /// <summary>
        /// Descripción: Kilos asignados a la sucursal
        /// DB: KGASIG numeric(18,4)
        /// </summary>
        [Display(Name = "Kgasig")]
        [Column("KGASIG")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Kgasig { get; set; }

        /// <summary>
        /// Descripción: G=Tomado de despacho C=Tomado de camara
        /// DB: TIPDES char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tipdes")]
        [Column("TIPDES")]
        [Firebird("CHAR(1)")]
        [Defecto("'C'")]
        public string Tipdes { get; set; }

        /// <summary>
        /// Descripción: Costo de flete del envío
        /// DB: COSFLE numeric(18,4)
        /// </summary>
        [Display(Name = "Cosfle")]
        [Column("COSFLE")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0                       -- costo de flete del envío")]
        public decimal? Cosfle { get; set; }

        #endregion
    }
}
