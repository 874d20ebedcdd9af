using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Permisos de cada usuario sobre los casos de uso.
    /// </summary>
    [Table("PERUSUARIOS")]
    [ClavePrimaria("PK_PERUSUARIOS")]
    public class PerusuariosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Usuario")]
        [Column("NUMERO")]
        public short Usuari { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Casous")]
        [Column("CASOUS")]
        public string Casous { get; set; }

        [Required]
        [Display(Name = "Habilitado")]
        [Column("HABILI")]
        public bool Habili { get; set; }
    }
}
