using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Vincula un renglon de asiento contable con un registro de la cuenta bancaria; las cuatro columnas forman la clave.
    /// </summary>
    [Table("ASIXMOVBAN")]
    [ClavePrimaria("PK_ASIXMOVBAN")]
    public class AsixmovbanModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Secuencia en el asiento")]
        [Column("MOVBAN")]
        public short Movban { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº de asiento de la cuenta asociada")]
        [Column("ASIBAN")]
        public int Asiban { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº de Registro de la cuenta asociada")]
        [Column("REGBAN")]
        public short Regban { get; set; }
    }
}
