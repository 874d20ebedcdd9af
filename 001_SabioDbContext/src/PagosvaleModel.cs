using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("PAGOSVALE")]
    public class PagosvaleModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }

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

        [Display(Name = "Asienvale")]
        [Column("ASIENVALE")]
        public int Asienvale { get; set; }
    }
}
