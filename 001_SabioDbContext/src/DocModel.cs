/*
 * Maps the lowercase doc table, keyed by id with no named constraint. Tipo is a non-nullable int
 * that reads as zero when unset.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tipos de documento del esquema de documentos.
    /// </summary>
    [Table("doc")]
    public class DocModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "Tipo")]
        [Column("tipo")]
        public int Tipo { get; set; }
    }
}
