/*
 * Maps the TIPMON lookup table. Its description lists the kinds of money used in cash counts: 1
 * for banknotes and 2 for coins.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Nombre is a non-nullable string marked [Required], so each type needs a non-empty name of at
    /// most 40 characters.
    /// </summary>
    [Table(@"TIPMON")]
    [Descripcion("Maestro de tipos de monedas para el arqueo de caja:\n1    Billetes\n2    Monedas")]
    [ClavePrimaria("PK_TIPMON")]

    public class TipmonModel
    {
        /// <summary>
        /// Número
        /// PK
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Nombre
        /// </summary>
        [Required]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
