/*
 * Maps TIPOCHEQUERAS rows, each a short Numero with a Nombre and an Xmllay string.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tipos de chequeras.
    /// </summary>
    [Table("TIPOCHEQUERAS")]
    [ClavePrimaria("PK_TIPOCHEQUERAS")]
    public class TipochequerasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Xmllay has no MaxLength, so validation puts no bound on its length.
        /// </summary>
        [Display(Name = "Xmllay")]
        [Column("XMLLAY")]
        public string Xmllay { get; set; }
    }
}
