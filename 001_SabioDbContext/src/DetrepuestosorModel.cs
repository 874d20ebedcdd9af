/*
 * Maps DETREPUESTOSOR rows keyed by the single int Numero under PK_DETREPUESTOSOR. Each row
 * carries Ordrep, Cantid, Articu, Nomart and a Precio tagged Firebird MONTOS, all optional.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Repuestos usados en las ordenes de reparacion.
    /// </summary>
    [Table("DETREPUESTOSOR")]
    [ClavePrimaria("PK_DETREPUESTOSOR")]
    public class DetrepuestosorModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Ordrep")]
        [Column("ORDREP")]
        public int? Ordrep { get; set; }

        /// <summary>
        /// Cantid is a nullable int here, unlike the decimal Cantid of DetplanesfacModel, so
        /// fractional quantities can't be held.
        /// </summary>
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        public int? Cantid { get; set; }

        [Display(Name = "Articu")]
        [Column("ARTICU")]
        public string Articu { get; set; }

        [Display(Name = "Precio")]
        [Column("PRECIO")]
        [Firebird("MONTOS")]
        public decimal? Precio { get; set; }

        [Display(Name = "Nomart")]
        [Column("NOMART")]
        public string Nomart { get; set; }
    }
}
