/*
 * Maps PAISES to a class with only its short key Numero, which keeps the default 0 when unset
 * because Required cannot fail on a short.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de paises.
    /// </summary>
    [Table("PAISES")]
    [ClavePrimaria("PK_PAISES")]
    public class PaisesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }
    }
}
