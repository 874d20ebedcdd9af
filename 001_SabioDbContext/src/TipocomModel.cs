/*
 * Maps the TIPOCOM lookup table of voucher types. Its description lists eight codes, from 1 for
 * sales and 2 for purchases through 8 for retentions on collections.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Each row pairs a short Numero key with a required Nombre of at most 40 characters.
    /// [Required] rejects an empty name even though the type is string?.
    /// </summary>
    [Table(@"TIPOCOM")]
    [Descripcion("Maestro de Tipos de comprobantes:\n1    Ventas\n2    Compras\n3    Stock\n4    Cobros\n5    Pagos\n6    Internos\n7    Retenciones por Pagos\n8    Retenciones por Cobranzas")]
    [ClavePrimaria("PK_TIPOCOM")]

    public class TipocomModel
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
