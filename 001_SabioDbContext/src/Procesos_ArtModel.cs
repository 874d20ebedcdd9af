/*
 * Maps a row of PROCESOS_ART keyed on the short Numero. Nombre has no Required attribute, so
 * validation accepts a null name, and Esexte and Sumstk are nullable shorts.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("PROCESOS_ART")]
    [ClavePrimaria("PK_PROCESOS_ART")]
    public class Procesos_ArtModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [Display(Name = "Esexte")]
        [Column("ESEXTE")]
        public short? Esexte { get; set; }

        [Display(Name = "Sumstk")]
        [Column("SUMSTK")]
        public short? Sumstk { get; set; }
    }
}
