/*
 * Maps DETPLANESFAC rows keyed by the single int Numint under PK_DETPLANESFAC. Ctacte is the only
 * other required column. Codart, Concep, Cantid, Monto, Facsol, Fecven and Parado are all nullable
 * and read as null when unset.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de los planes de facturacion.
    /// </summary>
    [Table("DETPLANESFAC")]
    [ClavePrimaria("PK_DETPLANESFAC")]
    public class DetplanesfacModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Ctacte is a plain int, so [Required] can't reject it, and an unset value is saved as
        /// zero.
        /// </summary>
        [Required]
        [Display(Name = "Ctacte")]
        [Column("CTACTE")]
        public int Ctacte { get; set; }

        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        [Display(Name = "Concepto")]
        [Column("CONCEP")]
        public string Concep { get; set; }

        /// <summary>
        /// Cantid and Monto both carry Firebird MONTOS, so the quantity and the amount share that
        /// tag.
        /// </summary>
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Firebird("MONTOS")]
        public decimal? Cantid { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal? Monto { get; set; }

        [Display(Name = "Facsol")]
        [Column("FACSOL")]
        public int? Facsol { get; set; }

        [Display(Name = "Vencimiento")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        [Display(Name = "Parado")]
        [Column("PARADO")]
        public short? Parado { get; set; }
    }
}
