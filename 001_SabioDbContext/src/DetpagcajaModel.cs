using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Facturas (CMPANT) que paga un cobro de caja (ASIENT), con los importes por moneda y la fracción efectuada (columnas de CajasService.CobrarMasivoAsync).
    /// </summary>
    [Table("DETPAGCAJA")]
    public class DetpagcajaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cmpant")]
        [Column("CMPANT")]
        public int Cmpant { get; set; }

        [Display(Name = "Cmone1")]
        [Column("CMONE1")]
        [Firebird("MONTOS")]
        public decimal? Cmone1 { get; set; }

        [Display(Name = "Cmone2")]
        [Column("CMONE2")]
        [Firebird("MONTOS")]
        public decimal? Cmone2 { get; set; }

        [Display(Name = "Cmone2x2")]
        [Column("CMONE2X2")]
        [Firebird("MONTOS")]
        public decimal? Cmone2x2 { get; set; }

        [Display(Name = "Efectua")]
        [Column("EFECTUA")]
        [Firebird("MONTOS")]
        public decimal? Efectua { get; set; }
    }
}
