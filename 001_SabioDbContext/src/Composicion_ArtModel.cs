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
        [MaxLength(20)]
        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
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

        /// <summary>
        /// Insumo optativo: su costo se suma al del artículo solo si lleva SUMPRE.
        /// </summary>
        [Display(Name = "Opcion")]
        [Column("OPCION")]
        public bool? Opcion { get; set; }

        [Display(Name = "Sumpre")]
        [Column("SUMPRE")]
        public bool? Sumpre { get; set; }

        /// <summary>
        /// Porcentaje del costo del artículo que vale el insumo; cero toma el costo del insumo.
        /// </summary>
        [Display(Name = "Porcen")]
        [Column("PORCEN")]
        [Firebird("MONTOS")]
        public decimal? Porcen { get; set; }
    }
}
