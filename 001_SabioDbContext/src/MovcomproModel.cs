using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Detalle de MOVCOMPROC: cada renglón apunta a su cabecera por Cabid y al comprobante aplicado por Nint.
    /// </summary>
    [Keyless]
    [Table("MOVCOMPRO")]
    public class MovcomproModel
    {
        [Display(Name = "Cabid")]
        [Column("CABID")]
        public int Cabid { get; set; }

        [Display(Name = "Nint")]
        [Column("NINT")]
        public int Nint { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        public decimal Monto { get; set; }

        [Display(Name = "Saldo")]
        [Column("SALDO")]
        public decimal Saldo { get; set; }

        [Display(Name = "Salto")]
        [Column("SALTO")]
        public int Salto { get; set; }
    }
}
