/*
 * Maps CONTRATOS with only its integer key column.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Contratos.
    /// </summary>
    [Table("CONTRATOS")]
    [ClavePrimaria("PK_CONTRATOS")]
    public class ContratosModel
    {
        /// <summary>
        /// Numero is the only mapped property.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
