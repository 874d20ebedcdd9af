using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Planillas del plan de cuentas; el nivel 3 va al debe.
    /// </summary>
    [Table("planillas")]
    public class PlanillasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "NroNivel")]
        [Column("nronivel")]
        public int NroNivel { get; set; }
    }
}
