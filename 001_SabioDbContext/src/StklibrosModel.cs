using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Libro de stock: Nintrefer es la referencia al movimiento de stock, Nintegral el número interno del comprobante que lo integra.
    /// </summary>
    [Keyless]
    [Table("STKLIBROS")]
    public class StklibrosModel
    {
        [Display(Name = "Nintrefer")]
        [Column("NINTREFER")]
        public decimal? Nintrefer { get; set; }

        [Display(Name = "Nintegral")]
        [Column("NINTEGRAL")]
        public int Nintegral { get; set; }
    }
}
