using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("MOV_VALSOC")]
    public class Mov_ValsocModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nrovalsoc")]
        [Column("NROVALSOC")]
        public int Nrovalsoc { get; set; }

        [Display(Name = "Nroasient")]
        [Column("NROASIENT")]
        public int Nroasient { get; set; }
    }
}
