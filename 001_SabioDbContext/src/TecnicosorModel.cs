/*
 * Maps rows of the TECNICOSOR table onto a plain property class, one property per column through
 * [Column]. It holds no logic, so reading and writing rows is left to whatever code consumes these
 * attributes.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Numero is the key and the only required column. Nombre, Clave and Canser are nullable, and
    /// [MaxLength] caps the two strings at 40 and 10 characters.
    /// </summary>
    [Table(@"TECNICOSOR")]
    [ClavePrimaria("PK_TECNICOSOR")]

    public class TecnicosorModel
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
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        /// <summary>
        /// Clave
        /// </summary>
        [MaxLength(10)]
        [Display(Name = "Clave")]
        [Column("CLAVE")]
        public string? Clave { get; set; }

        /// <summary>
        /// Canser
        /// </summary>
        [Display(Name = "Canser")]
        [Column("CANSER")]
        public short? Canser { get; set; }
    }
}
