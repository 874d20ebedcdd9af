/*
 * Maps the TEMAS table: a short Numero key plus a Nombre of at most 40 characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Nombre is declared string? yet marked [Required], so attribute validation rejects a null or
    /// empty name even though the C# type admits null.
    /// </summary>
    [Table(@"TEMAS")]
    [ClavePrimaria("PK_TEMAS")]

    public class TemasModel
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
        public string? Nombre { get; set; }
    }
}
