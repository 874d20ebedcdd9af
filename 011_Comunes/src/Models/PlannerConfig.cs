using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// El Planner del CRM: planes y tareas por cliente.
    /// </summary>
    public class PlannerConfig
    {
        /// <summary>
        /// Off hides the Planner from the portal and from Selrovik, even for supervisors; nothing is
        /// deleted.
        /// </summary>
        [DisplayAttribute(Name = "Habilitar el Planner")]
        [Description("Habilita el Planner del CRM (planes y tareas por cliente). Apagado no aparece en el portal ni para Selrovik, aunque el usuario sea supervisor. Apagarlo no borra nada.")]
        public bool Enabled { get; set; } = true;
    }
}
