using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Existencia de cada número de serie por depósito (la leen los movimientos de stock).
    /// </summary>
    [Table("ACT_STOCK_SERIAL")]
    [ClavePrimaria("PK_ACT_STOCK_SERIAL")]
    public class Act_Stock_SerialModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Serie")]
        [Column("NROSER")]
        public int Nroser { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public short Deposi { get; set; }

        [Display(Name = "Stock")]
        [Column("STOCK")]
        [Firebird("MONTOS")]
        public decimal Stock { get; set; }
    }
}
