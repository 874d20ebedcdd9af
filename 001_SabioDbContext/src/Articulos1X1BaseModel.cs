using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Ítem de artículo con su código de barras principal.
    /// </summary>
    [Table("ARTICULOS1X1BASE")]
    public class Articulos1X1BaseModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "ArtitemId")]
        [Column("ARTITEMID")]
        public int ArtitemId { get; set; }

        [Display(Name = "BarraPrin")]
        [Column("BARRAPRIN")]
        public string BarraPrin { get; set; }
    }
}
