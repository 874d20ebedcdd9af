/*
 * Describes one row of the TIPOMAQUINAS table as a required short key in NUMERO and an optional
 * name in NOMBRE limited to 40 characters, with a Display label for each.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPOMAQUINAS")]
    [ClavePrimaria("PK_TIPOMAQUINAS")]
    public class TipomaquinasModel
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
