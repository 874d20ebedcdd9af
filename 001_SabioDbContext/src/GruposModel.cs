/*
 * Maps GRUPOS, the user security groups used for permissions, each with an Int16 number and a
 * required name of up to 40 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Grupos de seguridad de usuarios.
    /// </summary>
    [Table("GRUPOS")]
    [Descripcion("Son los grupos de seguridad de usuarios para los permisos.")]
    [ClavePrimaria("PK_GRUPOS")]
    public class GruposModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [Required]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public String Nombre { get; set; }
    }
}
