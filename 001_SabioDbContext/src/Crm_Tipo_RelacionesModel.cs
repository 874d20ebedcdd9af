/*
 * Maps CRM_TIPO_RELACIONES, the catalog of relation kinds such as sales or support, onto a key and
 * a name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Crm_RelacionesModel.Tiporelacion points at this table's NUMERO. Nombre is required and
    /// capped at 40 characters.
    /// </summary>
    [Table("CRM_TIPO_RELACIONES")]
    [Descripcion("Modulo CRM. Define los tipos de relaciones posibles por el CRM. Ejemplo Ventas, Soporte, Reclamos, PosVenta, etc.")]
    [ClavePrimaria("PK_CRM_TIPO_RELACIONES")]
    public class Crm_Tipo_RelacionesModel
    {
        /// <summary>
        /// primary key
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// nombre del tipo de relación
        /// </summary>
        [Required, MaxLength(40)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
