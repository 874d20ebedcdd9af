/*
 * Maps MAXIMOS_X_DEPOSITOS rows to a class that holds only its two key columns: an article code
 * and a deposit number.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Stock maximo de cada articulo en cada deposito.
    /// </summary>
    [Table("MAXIMOS_X_DEPOSITOS")]
    [ClavePrimaria("PK_MAXIMOS_X_DEPOSITOS")]
    public class Maximos_X_DepositosModel
    {
        /// <summary>
        /// Codart is limited to 20 characters. It is one of two key-marked properties, with Deposi,
        /// so a row is identified by both together.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public short Deposi { get; set; }
    }
}
