/*
 * Maps CRM_VERSIONES, the software version names, onto a numeric key and a name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Crm_Servicios_CuentaModel.Version points at this NUMERO. Nombre has no Required attribute,
    /// so it may be null.
    /// </summary>
    [Table("CRM_VERSIONES")]
    [ClavePrimaria("PK_CRM_VERSIONES")]
    public class Crm_VersionesModel
    {
        /// <summary>
        /// primary key
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// nombre de la version del software
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
