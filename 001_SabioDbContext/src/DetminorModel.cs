/*
 * Maps the lowercase detminor table, keyed by id with no named constraint. Detmayor is a
 * non-nullable int, so an unset value reads as zero.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cuenta menor (vínculo con su cuenta mayor).
    /// </summary>
    [Table("detminor")]
    public class DetminorModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "Detmayor")]
        [Column("detmayor")]
        public int Detmayor { get; set; }
    }
}
