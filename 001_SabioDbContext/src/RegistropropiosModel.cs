using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("REGISTROPROPIOS")]
    public class RegistropropiosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Codsoc")]
        [Column("CODSOC")]
        public int Codsoc { get; set; }
    }
}
