/*
 * Maps CLIENTES with an integer key and an optional name of up to 60 characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Clientes de los documentos de cuenta corriente (CTACTE.CODCLIE).
    /// </summary>
    [Table("CLIENTES")]
    [ClavePrimaria("PK_CLIENTES")]
    public class ClientesModel
    {
        /// <summary>
        /// Codclie is the single key column.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cliente")]
        [Column("CODCLIE")]
        public int Codclie { get; set; }

        [MaxLength(60)]
        [Display(Name = "Razón social")]
        [Column("RAZONSOL")]
        public string? Razonsol { get; set; }
    }
}
