using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Numeración de cada talonario (fila por talonario; no confundir con las secuencias GEN_TAL{n}): número
    /// actual, último emitido, CAI y tipo (1 = R, 2 = P, otro = T). Columnas las que lee ListarTalonariosAsync.
    /// </summary>
    [Table("GEN_TAL")]
    public class Gen_talModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Talonario")]
        [Column("TALONARIO")]
        public short Talonario { get; set; }

        [Display(Name = "Numtal")]
        [Column("NUMTAL")]
        public int? Numtal { get; set; }

        [Display(Name = "Ultimo")]
        [Column("ULTIMO")]
        public int? Ultimo { get; set; }

        // Tipo sin fuente en el árbol (solo se copia a TalonarioListDTO.Ultima): entero, como Ultimo.
        [Display(Name = "Ultima")]
        [Column("ULTIMA")]
        public int? Ultima { get; set; }

        [Display(Name = "Fecha CAI")]
        [Column("FECCAI")]
        public DateTime? Feccai { get; set; }

        [Display(Name = "Días CAI")]
        [Column("DIACAI")]
        public short? Diacai { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short? Tipo { get; set; }
    }
}
