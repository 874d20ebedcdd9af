/*
 * Maps only the key of DET_CONTRATOS under PK_DET_CONTRATOS. Numero and Reglon both carry
 * IsPrimaryKey, so one Numero can repeat across rows with different Reglon values.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de los contratos.
    /// </summary>
    [Table("DET_CONTRATOS")]
    [ClavePrimaria("PK_DET_CONTRATOS")]
    public class Det_ContratosModel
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
