using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Insumos que componen un articulo.
    /// </summary>
    [Table("COMPOSICION_ART")]
    [ClavePrimaria("PK_COMPOSICION_ART")]
    public class Composicion_ArtModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Codins")]
        [Column("CODINS")]
        public string Codins { get; set; }

        [Display(Name = "Numpro")]
        [Column("NUMPRO")]
        public short? Numpro { get; set; }

        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Firebird("MONTOS")]
        public decimal? Cantid { get; set; }
    }
}
