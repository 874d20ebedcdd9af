/*
 * Maps the TIPOIMPRESION table of print types to a short key and a required name; its description
 * lists only codes 1 and 3.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPOIMPRESION")]
    [Descripcion("Maestro de Tipos de impresion:\n1    Controlador Fiscal\n3    Personalizada")]
    [ClavePrimaria("PK_TIPOIMPRESION")]
    public class TipoimpresionModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Null or empty names fail Required validation, and longer than 40 characters fails
        /// MaxLength.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
