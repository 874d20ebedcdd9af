using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("COMPRASMAT")]
    public class ComprasmatModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numero")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
