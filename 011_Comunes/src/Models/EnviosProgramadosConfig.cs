using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Si en esta API corren los envíos programados de Cubos OLAP y las automatizaciones de la Agenda.
    /// </summary>
    public class EnviosProgramadosConfig
    {
        /// <summary>
        /// Switching this off on one API does not stop others on the same database, since only one
        /// sends per turn anyway.
        /// </summary>
        [DisplayAttribute(Name = "Habilitar envíos programados")]
        [Description("Manda los envíos programados de Cubos OLAP y las automatizaciones de la Agenda. Si hay varias APIs contra la misma base, igual sale uno solo por turno; apagarlo no borra lo programado.")]
        public bool Enabled { get; set; } = true;
    }
}
