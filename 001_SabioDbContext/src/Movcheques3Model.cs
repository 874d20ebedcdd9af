/*
 * Maps MOVCHEQUES3 rows to a class keyed by Numint, Asient and Reglon together.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Movimientos de los cheques de terceros.
    /// </summary>
    [Table("MOVCHEQUES3")]
    [ClavePrimaria("PK_MOVCHEQUES3")]
    public class Movcheques3Model
    {
        /// <summary>
        /// The key parts are an int, an int and a short, so Reglon cannot exceed 32767.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        public short Reglon { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Caja is int?, so a row may carry no Caja value.
        /// </summary>
        [Display(Name = "Caja")]
        [Column("CAJA")]
        public int? Caja { get; set; }

        /// <summary>
        /// Estado is a nullable short code, and Fii is a nullable date separate from Fecha. Null in
        /// either means no value is stored.
        /// </summary>
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public short? Estado { get; set; }

        [Display(Name = "Fii")]
        [Column("FII")]
        public DateTime? Fii { get; set; }
    }
}
