/*
 * Maps the TIPOSCODRET table of withholding-code kinds, numbered 1 for inbound and 2 for outbound
 * in its description, to a short key and an optional name of up to 40 characters.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPOSCODRET")]
    [Descripcion("Maestro de tipos de codigos de retencion:\n1    Entrada\n2    Salida")]
    [ClavePrimaria("PK_TIPOSCODRET")]
    public class TiposcodretModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }
    }
}
