/*
 * Maps PLANTRAN to a class holding only its short key Numero, marked Required and IsPrimaryKey, so
 * an unset key stays 0.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Planes de transacciones.
    /// </summary>
    [Table("PLANTRAN")]
    [ClavePrimaria("PK_PLANTRAN")]
    public class PlantranModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }
    }
}
