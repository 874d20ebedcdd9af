using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Catalogue of variable types that VAR_TEMP.TIPO points at. Its NUMERO values above 32767
    /// cannot be used from VAR_TEMP, whose column is a short. NOMBRE may be null and holds at most
    /// 40 characters.
    /// </summary>
    [Table("VAR_TIPO")]
    [ClavePrimaria("PK_VAR_TIPO")]
    public class Var_TipoModel
    {
        /// <summary>
        /// DES: Numero identificador del tipo de variable
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// DES: Nombre descriptivo del tipo de variable
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

    }
}
