using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cuenta mayor (vínculo con su código de cuenta).
    /// </summary>
    [Table("detmayor")]
    public class DetmayorModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "Codas")]
        [Column("codas")]
        public int Codas { get; set; }
    }
}
