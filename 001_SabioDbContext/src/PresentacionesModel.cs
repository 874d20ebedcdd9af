/*
 * Maps a row of the PRESENTACIONES table: a short key Numero and a required name of up to 40
 * characters, with the primary key constraint named by ClavePrimaria.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("PRESENTACIONES")]
    [Descripcion("Maestro de presentaciones por articulo, ejemplo unidad, kilo, litros, etc.")]
    [ClavePrimaria("PK_PRESENTACIONES")]
    public class PresentacionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Required]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }
    }
}
