using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("MOVAFECTACIONES")]
    public class MovafectacionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nroint")]
        [Column("NROINT")]
        public int Nroint { get; set; }
    }
}
