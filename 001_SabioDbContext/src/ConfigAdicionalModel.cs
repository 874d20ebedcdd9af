using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Configuración adicional por clave de transacción (ClaTra) y dato.
    /// </summary>
    [Keyless]
    [Table("CONFIG_ADICIONAL")]
    public class ConfigAdicionalModel
    {
        [Display(Name = "ClaTra")]
        [Column("CLATRA")]
        public short ClaTra { get; set; }

        [Display(Name = "Dato")]
        [Column("DATO")]
        public string Dato { get; set; }
    }
}
