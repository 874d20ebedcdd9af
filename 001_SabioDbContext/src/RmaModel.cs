/*
 * Maps RMA rows to a class with just the int key Numero; the class also names GEN_RMA through
 * SabioPkGenerator.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Devoluciones de mercaderia (RMA).
    /// </summary>
    [Table("RMA")]
    [ClavePrimaria("PK_RMA")]
    [SabioPkGenerator("GEN_RMA")]
    public class RmaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
