using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("DETMOVMONEDAS")]
    public class DetmovmonedasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }
    }
}
