/*
 * Maps the TIPOCUEBANCO lookup table of bank account types, described as 1 for savings account and
 * 2 for current account.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Rows hold only a short Numero key and a required Nombre of at most 40 characters.
    /// </summary>
    [Table(@"TIPOCUEBANCO")]
    [Descripcion("Maestro de Tipos de cuentas bancarias:\n1    Caja de Ahorro\n2    Cuenta Corriente")]
    [ClavePrimaria("PK_TIPOCUEBANCO")]

    public class TipocuebancoModel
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
