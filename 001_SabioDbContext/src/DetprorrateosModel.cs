/*
 * Maps DETPRORRATEOS rows keyed by Numint under PK_DETPRORRATEOS. Each row pairs a Cuenta of up to
 * 12 characters with a Cencos, a percentage and the nullable dates Fecdes and Fechas.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Prorrateos de una cuenta contable entre centros de costo.
    /// </summary>
    [Table("DETPRORRATEOS")]
    [ClavePrimaria("PK_DETPRORRATEOS")]
    public class DetprorrateosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Fecdes")]
        [Column("FECDES")]
        public DateTime? Fecdes { get; set; }

        [Display(Name = "Fechas")]
        [Column("FECHAS")]
        public DateTime? Fechas { get; set; }

        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        [Display(Name = "Centro de Costo")]
        [Column("CENCOS")]
        public short? Cencos { get; set; }

        /// <summary>
        /// Porcen carries the Firebird attribute with PORCENTAJES, not MONTOS, and is nullable like
        /// every non-key column here.
        /// </summary>
        [Display(Name = "Porcen")]
        [Column("PORCEN")]
        [Firebird("PORCENTAJES")]
        public decimal? Porcen { get; set; }
    }
}
