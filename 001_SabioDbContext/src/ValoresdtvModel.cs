using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("VALORESDTV")]
    public class ValoresdtvModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Emivale")]
        [Column("EMIVALE")]
        public short Emivale { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nrovale")]
        [Column("NROVALE")]
        public int Nrovale { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [Display(Name = "Nroasient")]
        [Column("NROASIENT")]
        public int? Nroasient { get; set; }
    }
}
