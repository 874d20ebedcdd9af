/*
 * Describes one row of the TIPO_CASH table as a short numeric code and an optional name, with
 * attributes that give each property its column name, display label and validation limits.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPO_CASH")]
    [ClavePrimaria("PK_TIPO_CASH")]
    public class Tipo_CashModel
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
