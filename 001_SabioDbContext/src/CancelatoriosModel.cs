/*
 * Maps CANCELATORIOS with Numint as the only required key and four nullable columns.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Comprobantes cancelatorios.
    /// </summary>
    [Table("CANCELATORIOS")]
    [ClavePrimaria("PK_CANCELATORIOS")]
    public class CancelatoriosModel
    {
        /// <summary>
        /// Numint is the single key column.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        /// <summary>
        /// Nrocom is a string, while Numero beside it is a nullable int, so both forms of number
        /// are kept.
        /// </summary>
        [Display(Name = "Nº Comprobante")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int? Numero { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }
    }
}
