/*
 * Maps only the Numero key of the DESPACHOS table under constraint PK_DESPACHOS, so a query
 * through this class returns just the row numbers.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Despachos de importacion.
    /// </summary>
    [Table("DESPACHOS")]
    [ClavePrimaria("PK_DESPACHOS")]
    public class DespachosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
    }
}
