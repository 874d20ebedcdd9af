using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de las ofertas.
    /// </summary>
    [Table("DETOFERTA")]
    [ClavePrimaria("PK_DETOFERTA")]
    public class DetofertaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        public short Reglon { get; set; }
    }
}
