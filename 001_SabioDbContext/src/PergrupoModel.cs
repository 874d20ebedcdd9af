using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Permisos de cada grupo de usuarios sobre los casos de uso.
    /// </summary>
    [Table("PERGRUPO")]
    [ClavePrimaria("PK_PERGRUPO")]
    public class PergrupoModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Grupo")]
        [Column("GRUPO")]
        public short Grupo { get; set; }

        [IsPrimaryKey]
        [Required]
        [MaxLength(10)]
        [Display(Name = "Casous")]
        [Column("CASOUS")]
        public string Casous { get; set; }
    }
}
