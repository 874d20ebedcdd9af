using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>
    /// Una plantilla de automatización: cómo se ofrece en el catálogo, cómo se describe una ya
    /// configurada y cómo se arma lo que sale en cada turno.
    /// </summary>
    public interface IAutomatizacionAccion
    {
        /// <summary>La clave de la plantilla (la que guarda la config en <c>Plantilla</c>).</summary>
        string Plantilla { get; }

        /// <summary>La plantilla tal como se ofrece al usuario; nula si no se le ofrece.</summary>
        Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario);

        /// <summary>El título, el detalle y, si no le corresponde al usuario, el motivo.</summary>
        Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario);

        /// <summary>Arma lo que sale en el turno; <paramref name="prueba"/> marca una prueba.</summary>
        Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct);
    }
}
