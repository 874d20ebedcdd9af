using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Facturas (ASIFAC) asociadas al recibo (ASIREC) que las cobra (columnas de CajasService.CobrarMasivoAsync).
    /// </summary>
    [Table("ASIXFACREC")]
    public class AsixfacrecModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asifac")]
        [Column("ASIFAC")]
        public int Asifac { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asirec")]
        [Column("ASIREC")]
        public int Asirec { get; set; }
    }
}
