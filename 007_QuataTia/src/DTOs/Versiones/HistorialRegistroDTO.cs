namespace QuataTia.DTOs.Versiones
{
    /// <summary>La historia completa de un registro, con todos sus eventos.</summary>
    public class HistorialRegistroDTO
    {
        /// <summary>
        /// Tabla and Clave together identify the record; Clave is text so composite or non-numeric
        /// keys fit the same shape.
        /// </summary>
        public string Tabla { get; set; } = "";
        public string Clave { get; set; } = "";
        /// <summary>Descripción legible del registro (null si no se pudo obtener).</summary>
        public string? Descripcion { get; set; }
        /// <summary>Si el registro todavía existe en la base.</summary>
        public bool Existe { get; set; }
        /// <summary>True cuando la tabla no tiene la estructura auditable (ej. SQL sin id_registro).</summary>
        public bool SinEstructura { get; set; }
        /// <summary>
        /// Starts as an empty list, so a record with no history returns an empty array instead of
        /// null.
        /// </summary>
        public System.Collections.Generic.List<HistorialEventoDTO> Eventos { get; set; } = new System.Collections.Generic.List<HistorialEventoDTO>();
    }

    /// <summary>Un paso de la historia de un registro: qué operación, en qué versión, y qué cambió.</summary>
    public class HistorialEventoDTO
    {
        /// <summary>
        /// Initialized to an empty VersionItemDTO so Version is never null when an event is built
        /// field by field.
        /// </summary>
        public VersionItemDTO Version { get; set; } = new VersionItemDTO();
        /// <summary>INSERT, UPDATE o DELETE.</summary>
        public string Operacion { get; set; } = "";
        /// <summary>Campos con valor distinto a la versión anterior (ambos en texto legible).</summary>
        public System.Collections.Generic.List<VersionCampoDTO> Campos { get; set; } = new System.Collections.Generic.List<VersionCampoDTO>();
        /// <summary>True si se puede volver a ese estado (la versión es menor al máximo).</summary>
        public bool PuedeRestaurar { get; set; }
    }

    /// <summary>Pedido para volver un registro al estado de una versión puntual.</summary>
    public class RestaurarRequestDTO
    {
        /// <summary>Número de versión al que querés volver.</summary>
        public int Version { get; set; }
        /// <summary>
        /// Tabla and Clave must match the pair returned in HistorialRegistroDTO for the same
        /// record.
        /// </summary>
        public string Tabla { get; set; } = "";
        public string Clave { get; set; } = "";
    }
}
