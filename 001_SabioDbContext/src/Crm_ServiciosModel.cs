using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Catalog of the software services offered. PARADO = 1 hides the service and all its plans
    /// when quoting. Per-account state lives in CRM_SERVICIOS_CUENTA.
    /// </summary>
    [Table("CRM_SERVICIOS")]
    [ClavePrimaria("PK_CRM_SERVICIOS")]
    public class Crm_ServiciosModel
    {
        /// <summary>
        /// primary key
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// nombre del servicio de software
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        public string Nombre { get; set; }
        /// <summary>
        /// 1 si el servicio y todos sus planes no estan disponibles para usarse al momento de cotizar, quedan ocultos los planes en pagina web
        /// </summary>
        [Display(Name = "Parado"), Column("PARADO")]
        public short? Parado { get; set; }
    }
}
