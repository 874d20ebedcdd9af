/*
 * Maps NEGOCIACIONES to a class holding only its int key Numero, which Required cannot reject
 * because an unset int is 0.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Negociaciones.
    /// </summary>
    [Table("NEGOCIACIONES")]
    [ClavePrimaria("PK_NEGOCIACIONES")]
    public class NegociacionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
