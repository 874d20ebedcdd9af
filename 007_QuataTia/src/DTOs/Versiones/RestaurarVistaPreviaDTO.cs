namespace QuataTia.DTOs.Versiones
{
    /// <summary>Vista previa de una restauración: qué cambiaría y qué se salteó antes de aplicar.</summary>
    public class RestaurarVistaPreviaDTO
    {
        /// <summary>
        /// When Puede is false, Motivo explains why and Campos is expected to be empty; when true,
        /// Motivo can stay null.
        /// </summary>
        public bool Puede { get; set; }
        public string? Motivo { get; set; }
        /// <summary>Campos que se cambiarían: actual → nuevo.</summary>
        public System.Collections.Generic.List<VersionCampoDTO> Campos { get; set; } = new System.Collections.Generic.List<VersionCampoDTO>();
        /// <summary>Campos que también cambiaron después pero no se tocan (no son editables).</summary>
        public System.Collections.Generic.List<string> Salteados { get; set; } = new System.Collections.Generic.List<string>();
    }
}
