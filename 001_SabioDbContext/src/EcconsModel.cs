using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("ECCONS")]
    public class EcconsModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Movconta")]
        [Column("MOVCONTA")]
        public int Movconta { get; set; }
    }
}
