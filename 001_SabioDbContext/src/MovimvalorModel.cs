using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("MOVIMVALOR")]
    public class MovimvalorModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Nroasient")]
        [Column("NROASIENT")]
        public int Nroasient { get; set; }

        [Display(Name = "Concurso")]
        [Column("CONCURSO")]
        public int? Concurso { get; set; }

        [Display(Name = "Coninterno")]
        [Column("CONINTERNO")]
        public bool Coninterno { get; set; }
    }
}
