/*
 * Maps the lowercase detafc table, keyed by id with no named constraint. Idfc is a
 * required-by-type int, Detasi is a nullable int, and Total is a nullable decimal tagged Firebird
 * MONTOS.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de un documento (factura).
    /// </summary>
    [Table("detafc")]
    public class DetafcModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "Idfc")]
        [Column("idfc")]
        public int Idfc { get; set; }

        [Display(Name = "Detasi")]
        [Column("detasi")]
        public int? Detasi { get; set; }

        [Display(Name = "Total")]
        [Column("total")]
        [Firebird("MONTOS")]
        public decimal? Total { get; set; }
    }
}
