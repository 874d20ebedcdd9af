using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Recibos (ASIREC) ya vinculados a un cobro (ASICOB) (columnas de CajasService.CobrarMasivoAsync).
    /// </summary>
    [Table("ASIXCOBREC")]
    public class AsixcobrecModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asirec")]
        [Column("ASIREC")]
        public int Asirec { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asicob")]
        [Column("ASICOB")]
        public int Asicob { get; set; }
    }
}
