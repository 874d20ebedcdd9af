#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Catalogo de articulos de faena agrupados por tipo (SF, CA, PZ, BA ...), con su descripcion,
    /// su orden en la lista y la marca de stock.
    /// </summary>
    [Table("FAE_ART_GRUP")]
    [Descripcion("Catalogo de articulos de faena agrupados por tipo.")]
    public class Fae_Art_GrupModel
    {

        #region ==== Propiedades ====

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Artículo")]
        [Column("ARTICU")]
        public string Articu { get; set; }

        [Display(Name = "Descripción")]
        [Column("DESCRIPCION")]
        public string Descripcion { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public string Tipo { get; set; }

        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public int Orden { get; set; }

        [Display(Name = "Elestockmat")]
        [Column("ELESTOCKMAT")]
        public bool Elestockmat { get; set; }

        #endregion
    }
}
