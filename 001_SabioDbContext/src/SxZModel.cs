#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Tarifa de flete por kilo de cada zona (SXZ), que la logística de faenas cruza con la
    /// zona de cada sucursal (FaenasLogisticaService).
    /// </summary>
    [Table("SXZ")]
    [Descripcion("Tarifa de flete por kilo de cada zona.")]
    [ClavePrimaria("PK_SXZ")]
    public class SxZModel
    {
        [IsPrimaryKey]
        [Required]
        [MaxLength(30)]
        [Display(Name = "Zona")]
        [Column("ZONA")]
        public string Zona { get; set; }

        [Display(Name = "Precio por Kg")]
        [Column("PREKG")]
        [Firebird("MONTOS")]
        public decimal? Prekg { get; set; }
    }
}
