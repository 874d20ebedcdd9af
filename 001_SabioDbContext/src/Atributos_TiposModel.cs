/*
 * Maps ATRIBUTOS_TIPOS, the catalogue of attribute control kinds, each a number with a name of up
 * to 40 characters; the table description lists the codes in use, for example 10 for simple text
 * and 110 for combo box.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("ATRIBUTOS_TIPOS")]
    [Descripcion("Aca van los tipos de atributos segun su tipo de control.\n10    Texto Simple\n15    Texto Largo\n20    Numerico\n60    CheckBox\n110    ComboBox")]
    [ClavePrimaria("PK_ATRIBUTOS_TIPOS")]

    public  class Atributos_TiposModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }
        
    }
}
