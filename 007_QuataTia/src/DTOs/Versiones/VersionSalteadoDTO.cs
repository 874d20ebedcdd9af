namespace QuataTia.DTOs.Versiones
{
    /// <summary>Un registro que se salteó al restaurar, con por qué y dónde cambió después.</summary>
    public class VersionSalteadoDTO
    {
        /// <summary>
        /// Both keys start as empty strings rather than null, so a deserialized item with the
        /// fields missing still serializes without nulls.
        /// </summary>
        public string Tabla { get; set; } = "";
        public string Clave { get; set; } = "";
        /// <summary>Descripción legible del registro (null si no se pudo obtener).</summary>
        public string? Descripcion { get; set; }
        /// <summary>Por qué no se restauró: "CampoNoEditable" o "RegistroModificado".</summary>
        public string Motivo { get; set; } = "";
        /// <summary>Versión en la que se modificó después (null si no aplica, ej. lo borró).</summary>
        public int? CambiadoEn { get; set; }
    }
}
