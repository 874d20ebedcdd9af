/*
 * Maps MOTIVOS_VISITAS rows to a class holding only the int key Numero, so no other column of the
 * table is read or written through it.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Motivos de las visitas.
    /// </summary>
    [Table("MOTIVOS_VISITAS")]
    [ClavePrimaria("PK_MOTIVOS_VISITAS")]
    public class Motivos_VisitasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
