/*
 * Maps DETCUBOS, which holds named cube designs keyed by Numero and has no foreign keys to other
 * tables.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cubo and Nombre are required, with limits of 10 and 80 characters. Diseno carries the design
    /// as raw bytes, with no length limit and no Required mark.
    /// </summary>
    [Table("DETCUBOS")]
    [Descripcion("DES:Tiene los diseños de cubos a medida del cliente.")]
    [ClavePrimaria("PK_DETCUBOS")]
    public class DetcubosModel
    {
        // Numero
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        // Cubo
        [Required]
        [MaxLength(10)]
        [Display(Name = "Cubo")]
        [Column("CUBO")]
        public string Cubo { get; set; }

        // Nombre
        [Required]
        [MaxLength(80)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        // Diseno
        [Display(Name = "Diseno")]
        [Column("DISENO")]
        public byte[] Diseno { get; set; }
    }
}
