/*
 * Maps only the key of DET_LIQUIDACIONES under PK_DET_LIQUIDACIONES. Numero and Reglon both carry
 * IsPrimaryKey, so a row is found by the pair and a Numero may recur with other Reglon values.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de las liquidaciones.
    /// </summary>
    [Table("DET_LIQUIDACIONES")]
    [ClavePrimaria("PK_DET_LIQUIDACIONES")]
    public class Det_LiquidacionesModel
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
