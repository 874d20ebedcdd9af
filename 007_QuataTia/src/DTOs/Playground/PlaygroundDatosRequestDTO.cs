using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Qué cantidad de datos generar para una demo y sobre qué rubro. Lo que no se manda usa
    /// el default.
    /// </summary>
    public class PlaygroundDatosRequestDTO
    {
        /// <summary>
        /// Validation rejects values outside 0 to 5000; zero is allowed. Omitted, it stays 80.
        /// </summary>
        [Range(0, 5000)]
        public int Articulos { get; set; } = 80;

        /// <summary>
        /// Validation rejects values outside 0 to 2000; omitted, it stays 25.
        /// </summary>
        [Range(0, 2000)]
        public int Clientes { get; set; } = 25;

        /// <summary>
        /// Rubro del negocio ("Ferreteria", "Farmacia", "Pinturas").
        /// </summary>
        public string? Rubro { get; set; }
    }
}
