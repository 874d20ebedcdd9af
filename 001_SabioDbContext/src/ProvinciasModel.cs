/*
 * Maps a row of the PROVINCIAS table, keyed on the short Numero, with a required name of up to 40
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("PROVINCIAS")]
    [Descripcion("Maestro de Provincias.")]
    [ClavePrimaria("PK_PROVINCIAS")]
    public class ProvinciasModel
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

        /// <summary>
        /// The CODGAL column is shown as Cod.Bancario, and the Descripcion string repeats that
        /// label after its LBL: prefix.
        /// </summary>
        [Display(Name = "Cod.Bancario")]
        [Column("CODGAL")]
        [Descripcion("LBL:Cod.Bancario")]
        public short? Codgal { get; set; }
    }
}
