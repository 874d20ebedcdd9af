/*
 * Maps the lowercase planctas table with an int id as key and Cuenta as a string. Unlike the other
 * models, it has no ClavePrimaria attribute and uses lowercase names.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Plan de cuentas (cuenta alfanumérica por id).
    /// </summary>
    [Table("planctas")]
    public class PlanctasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "Cuenta")]
        [Column("cuenta")]
        public string Cuenta { get; set; }
    }
}
