using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Plan de cuentas que leen el buscador de cuentas y el balance de contabilidad (CUENTA_PLAN). Es una vista
    /// (migracion-postgres/CUENTA_PLAN.sql) sobre lo que graba el plan de cuentas en PLANCUENTAS.
    /// </summary>
    [Keyless]
    [Table("CUENTA_PLAN")]
    public class Cuenta_PlanModel
    {
        [Required]
        [MaxLength(20)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        [MaxLength(60)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE_CTA")]
        public string Nombre_Cta { get; set; }

        [Display(Name = "Título")]
        [Column("TITULO")]
        public bool? Titulo { get; set; }

        [Display(Name = "Imputable")]
        [Column("IMPUTABLE")]
        public bool? Imputable { get; set; }

        [Display(Name = "Baja")]
        [Column("BAJA")]
        public bool? Baja { get; set; }

        /// <summary>Cuenta de ajuste cuyo saldo anterior se suma al de esta en el balance.</summary>
        [MaxLength(20)]
        [Display(Name = "Ajuste")]
        [Column("AJUSTE")]
        public string Ajuste { get; set; }

        /// <summary>Orden de la cuenta en el balance contable impreso.</summary>
        [Display(Name = "Balance contable")]
        [Column("BALCONTABLE")]
        public short? Balcontable { get; set; }
    }
}
