using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("ESTAVALO")]
    public class EstavaloModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Codest")]
        [Column("CODEST")]
        public short Codest { get; set; }

        [Display(Name = "Conser")]
        [Column("CONSER")]
        public bool Conser { get; set; }
    }
}
