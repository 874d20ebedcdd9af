using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Artículo base: vincula el código de artículo con su ítem (ArtItem).
    /// </summary>
    [Table("ARTICULOSBASE")]
    public class ArticulosBaseModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Codigo")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [Display(Name = "ArtItem")]
        [Column("ARTITEM")]
        public int? ArtItem { get; set; }
    }
}
