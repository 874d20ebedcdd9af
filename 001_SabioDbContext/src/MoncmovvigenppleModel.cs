using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Detalle vigente de los movimientos no contables que salieron de otro (vista, por Prenum); la leen los controles de obra de ObrasNoConService.
    /// </summary>
    [Keyless]
    [Table("MONCMOVVIGENPPLE")]
    public class MoncmovvigenppleModel
    {
        [Display(Name = "Prenum")]
        [Column("PRENUM")]
        public int? Prenum { get; set; }

        [Display(Name = "Artcod")]
        [Column("ARTCOD")]
        public string Artcod { get; set; }

        [Display(Name = "Cantid")]
        [Column("CANTID")]
        public decimal? Cantid { get; set; }

        [Display(Name = "Grilla3")]
        [Column("GRILLA3")]
        public string Grilla3 { get; set; }
    }
}
