using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Besides the list, carries the three limits the panel shows, each sent separately.
    /// </summary>
    public class PlaygroundDemosResponseDTO : ResponseModelDTO
    {
        public List<PlaygroundDemoDTO> Demos { get; set; } = new();

        // Tope de demos armadas a la vez.
        public int MaxDemos { get; set; }

        // A pedido
        public int MaxDemosAPedido { get; set; }

        // Máximo de bases de cliente a la vez (investigaciones, copias, cortes).
        public int MaxBasesClientes { get; set; }
    }
}
