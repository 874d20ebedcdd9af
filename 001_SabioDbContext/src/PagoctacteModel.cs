using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Pagos en cuenta corriente de clientes aplicables en un cobro de caja (columnas de CajasService.CobrarMasivoAsync).
    /// </summary>
    [Table("PAGOCTACTE")]
    public class PagoctacteModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENTO")]
        public int Asiento { get; set; }

        [Display(Name = "Cliente")]
        [Column("CLIENTE")]
        public int Cliente { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal? Monto { get; set; }
    }
}
