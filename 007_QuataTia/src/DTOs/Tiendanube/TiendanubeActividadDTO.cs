using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Un paso del intercambio con la tienda.
    /// </summary>
    public class TiendanubeActividadDTO
    {
        /// <summary>
        /// Id is text, not a number.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Sentido and Resultado are enums, so new values change the wire contract.
        /// </summary>
        public TiendanubeSentido Sentido { get; set; }
        public string Que { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
        public TiendanubeResultado Resultado { get; set; }
        /// <summary>
        /// QueHacer is null when nothing needs doing.
        /// </summary>
        public string? QueHacer { get; set; }
        // Identificación técnica del paso, para armar el texto en castellano.
        public string? Evento { get; set; }
        /// <summary>
        /// Recurso names the affected resource; Ms is the duration in milliseconds and null if not
        /// measured.
        /// </summary>
        public string? Recurso { get; set; }
        public int? Ms { get; set; }
    }

    /// <summary>
    /// Novedad en vivo: una actividad o un avance del trabajo.
    /// </summary>
    public class TiendanubeEnVivoDTO
    {
        /// <summary>"actividad" o "trabajo".</summary>
        public string Tipo { get; set; } = string.Empty;
        /// <summary>Viene en "actividad".</summary>
        public TiendanubeActividadDTO? Actividad { get; set; }
        /// <summary>Viene en "trabajo".</summary>
        public TiendanubeTrabajoDTO? Trabajo { get; set; }
    }

    /// <summary>
    /// Pasos recientes del intercambio.
    /// </summary>
    public class TiendanubeActividadListaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Items is only the recent part; Total and Errores count beyond it.
        /// </summary>
        public List<TiendanubeActividadDTO> Items { get; set; } = new();
        public int Total { get; set; }
        public int Errores { get; set; }
    }
}
