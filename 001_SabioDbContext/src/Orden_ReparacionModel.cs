/*
 * Maps ORDEN_REPARACION to a class carrying only its int key Numero, marked Required and
 * IsPrimaryKey, so an unset value is 0.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Ordenes de reparacion.
    /// </summary>
    [Table("ORDEN_REPARACION")]
    [ClavePrimaria("PK_ORDEN_REPARACION")]
    public class Orden_ReparacionModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
