/*
 * Maps the key and account of DETINFORMES lines. Numero and Reglon together identify a row under
 * PK_DETINFORMES, and Cuenta holds up to 12 characters, as in the asiento line models.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de los informes contables.
    /// </summary>
    [Table("DETINFORMES")]
    [ClavePrimaria("PK_DETINFORMES")]
    public class DetinformesModel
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

        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }
    }
}
