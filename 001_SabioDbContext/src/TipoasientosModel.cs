/*
 * Maps the TIPOASIENTOS lookup table of accounting entry types. Its description lists 1 for
 * automatic daily entries, 2 for manual daily entries, 3 for year opening and 4 for year closing.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Numero is a short key holding those listed codes. Nombre must be non-empty under [Required]
    /// despite its string? type, and it holds at most 40 characters.
    /// </summary>
    [Table(@"TIPOASIENTOS")]
    [Descripcion("Maestro de Tipo de asientos:\n1    Diarios automaticos\n2    Diarios manuales\n3    Inicio de Ejercicio\n4    Cierre de Ejercicio")]
    [ClavePrimaria("PK_TIPOASIENTOS")]

    public class TipoasientosModel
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
