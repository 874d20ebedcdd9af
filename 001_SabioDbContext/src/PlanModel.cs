using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Plan que CargaFacturaIAService lee por cuenta para describirla (DescribirPlanAsync): descripción, release y unidad de negocio, todo texto (columnas de su consulta).
    /// </summary>
    [Table("PLAN")]
    public class PlanModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        [Display(Name = "Dens")]
        [Column("DENS")]
        public string Dens { get; set; }

        [Display(Name = "Release")]
        [Column("RELEASE")]
        public string Release { get; set; }

        [Display(Name = "Unineg")]
        [Column("UNINEG")]
        public string Unineg { get; set; }
    }
}
