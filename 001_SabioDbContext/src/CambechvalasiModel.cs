using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("CAMBECHVALASI")]
    public class CambechvalasiModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asinro")]
        [Column("ASINRO")]
        public int Asinro { get; set; }
    }
}
