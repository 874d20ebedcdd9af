/*
 * Maps TPARTICULARES rows, each a short key Partic with a Detail text.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Destinos particulares de los movimientos contables (MOVCONTABLES.DESTIN).
    /// </summary>
    [Table("TPARTICULARES")]
    [ClavePrimaria("PK_TPARTICULARES")]
    public class TparticularesModel
    {
        /// <summary>
        /// Required cannot fail on a short, so an unset Partic is stored as 0.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Particular")]
        [Column("PARTIC")]
        public short Partic { get; set; }

        [Display(Name = "Detalle")]
        [Column("DETAIL")]
        public string Detail { get; set; }
    }
}
