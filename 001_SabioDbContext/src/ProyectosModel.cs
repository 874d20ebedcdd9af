/*
 * Maps PROYECTOS to a class holding only its int key Numero; an unset key stays 0 because Required
 * cannot fail on an int.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Proyectos.
    /// </summary>
    [Table("PROYECTOS")]
    [ClavePrimaria("PK_PROYECTOS")]
    public class ProyectosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
