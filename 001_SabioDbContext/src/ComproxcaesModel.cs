using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Tipo de CAE y boca de cada talonario (la graba GrabarTalonarioAsync cuando el talonario tiene boca).
    /// </summary>
    [Table("COMPROXCAES")]
    public class ComproxcaesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Talonario")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Boca")]
        [Column("BOCA")]
        public short Boca { get; set; }

        [Display(Name = "Tipo CAE")]
        [Column("TIPO")]
        public string? Tipo { get; set; }
    }
}
