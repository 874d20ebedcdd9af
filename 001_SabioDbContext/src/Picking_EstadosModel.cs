/*
 * Lookup table of picking states, each with a numeric key and a name of up to 40 characters,
 * referenced by PickingModel.Estado.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PICKING_ESTADOS")]
    [ClavePrimaria("PK_PICKING_ESTADOS")]
    public class Picking_EstadosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Not marked Required, so a state may have no name.
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

    }
}
