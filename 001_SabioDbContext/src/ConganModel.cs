/*
 * Maps CONGAN rows, a small lookup of income-tax conditions keyed by the short Numero alone, each
 * with a required, non-empty Nombre of at most 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("CONGAN")]
    [Descripcion("Son las condiciones de impuestos a las ganancias, si esta inscripto o no, para usar en los proveedores para saber como retener en los pagos.")]
    [ClavePrimaria("PK_CONGAN")]
    public class ConganModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
