/*
 * Maps CRM_ROLES, the list of role types a contact can have, onto a class with a numeric key and a
 * required name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Only the primary key constraint is declared. Nombre is Required with a 40-character cap, so
    /// a role with no name fails validation.
    /// </summary>
    [Table("CRM_ROLES")]
    [Descripcion("Modulo CRM. Son los tipos de roles de un contacto.")]
    [ClavePrimaria("PK_CRM_ROLES")]
    public class Crm_RolesModel
    {
        /// <summary>
        /// numero y secuencial autoincremental
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// nombre del tipo de rol
        /// </summary>
        [Required, MaxLength(40)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
