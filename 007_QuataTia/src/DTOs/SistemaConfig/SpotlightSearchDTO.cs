using System.Collections.Generic;

namespace QuataTia.DTOs.SistemaConfig
{
    public class SpotlightSearchRequestDTO
    {
        /// <summary>Consulta del usuario (lenguaje natural o términos).</summary>
        public string Query { get; set; } = string.Empty;

        /// <summary>Cuántos códigos devolver a lo sumo.</summary>
        public int TopK { get; set; } = 25;
    }

    public class SpotlightSearchResponseDTO
    {
        /// <summary>Códigos de artículos ordenados por relevancia.</summary>
        public List<string> Codigos { get; set; } = new();
    }
}
