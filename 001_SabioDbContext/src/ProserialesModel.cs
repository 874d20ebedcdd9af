using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("PROSERIALES")]
    public class ProserialesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Nrodoc")]
        [Column("NRODOC")]
        public int? Nrodoc { get; set; }

        [Display(Name = "Nroser")]
        [Column("NROSER")]
        public int? Nroser { get; set; }

        [Display(Name = "CompCancel")]
        [Column("COMPCANCEL")]
        public string CompCancel { get; set; }
    }
}
