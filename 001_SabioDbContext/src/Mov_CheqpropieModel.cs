using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("MOV_CHEQPROPIE")]
    public class Mov_CheqpropieModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }
    }
}
