/*
 * Maps the TIPOIMAGENES table to a short key and a required name; its description numbers the
 * image kinds as two icon sizes and photos.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPOIMAGENES")]
    [Descripcion("Tipos de imagenes:\n1    Iconos 16\n2    Iconos 32\n3    Fotos")]
    [ClavePrimaria("PK_TIPOIMAGENES")]
    public class TipoimagenesModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Required and non-nullable, so a null or empty name fails validation; capped at 40
        /// characters.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
