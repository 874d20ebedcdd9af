using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Movimientos de los números de serie y lotes (SEGMOVSE): de qué número de serie, en qué
    /// depósito y cuántas unidades o cuánto del lote; el stock de un número de serie es su suma.
    /// </summary>
    [Keyless]
    [Table("SEGMOVSE")]
    public class MovserialesModel
    {
        [Display(Name = "Nroser")]
        [Column("NROSER")]
        public int Nroser { get; set; }

        [Display(Name = "Deposi")]
        [Column("DEPOSI")]
        public short Deposi { get; set; }

        [Display(Name = "Canser")]
        [Column("CANSER")]
        public decimal? Canser { get; set; }

        [Display(Name = "Canlote")]
        [Column("CANLOTE")]
        public decimal? Canlote { get; set; }
    }
}
