using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Transportes
{
    public class TransportesListaResponse : ResponseModelDTO
    {
        /// <summary>
        /// Empty list, never null, when there are no carriers.
        /// </summary>
        public List<TransporteDTO> Items { get; set; } = new();
    }

    /// <summary>Los vehículos y choferes atados a un transporte.</summary>
    public class TransporteDetalleResponse : ResponseModelDTO
    {
        public List<TransporteVehiculoDTO> Vehiculos { get; set; } = new();
        public List<TransporteChoferDTO> Choferes { get; set; } = new();
    }

    public class TransporteVehiculoResponse : ResponseModelDTO
    {
        public TransporteVehiculoDTO? Vehiculo { get; set; }
    }

    public class TransporteChoferResponse : ResponseModelDTO
    {
        public TransporteChoferDTO? Chofer { get; set; }
    }

    /// <summary>
    /// Pedido de alta/edición del transporte con sus vehículos y choferes.
    /// Las dos listas mandan solo los NUMEROS que se marcaron: el detalle
    /// viene del catálogo en el servidor y no le metes datos por la puerta de atrás.
    /// </summary>
    public class GrabarTransporteRequest
    {
        /// <summary>
        /// Transporte defaults to an empty instance, so Cuenta is 0 if the client leaves it out.
        /// </summary>
        public TransporteDTO Transporte { get; set; } = new();
        /// <summary>
        /// A duplicated number in either list names the same catalog item twice.
        /// </summary>
        public List<short> Vehiculos { get; set; } = new();
        public List<short> Choferes { get; set; } = new();
    }

    public class GrabarTransporteResponse : ResponseModelDTO
    {
        /// <summary>Cuenta con la que quedó grabado el transporte (la nueva si era alta).</summary>
        public int Cuenta { get; set; }
    }
}
