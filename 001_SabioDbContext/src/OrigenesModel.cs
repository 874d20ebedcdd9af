/*
 * Maps ORIGENES to a class holding only its short key Numero; Required cannot reject a short, so
 * an unset key stays 0.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Origenes.
    /// </summary>
    [Table("ORIGENES")]
    [ClavePrimaria("PK_ORIGENES")]
    public class OrigenesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }
    }
}
