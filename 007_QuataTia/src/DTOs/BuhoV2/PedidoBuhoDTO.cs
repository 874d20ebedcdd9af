/*
 * Order shapes for the device. PedidosBuhoDTO lists order summaries; PedidoDetalleBuhoDTO gives
 * one order with its lines and serials. LineaCambioBuhoRequest changes one line,
 * FinalizarPedidoBuhoDTO answers closing an order and EventoPedidoBuhoDTO records an action on it.
 * Numint identifies the order in each of these, and LineaPedidoBuhoDTO also carries it next to
 * Orden.
 */
namespace QuataTia.DTOs.BuhoV2
{
    public class PedidosBuhoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
    {
        public List<PedidoBuhoDTO> Pedidos { get; set; } = new();
    }

    public class PedidoBuhoDTO
    {
        public int Numint { get; set; }
        public string Compro { get; set; } = string.Empty;
        public string Nrocom { get; set; } = string.Empty;
        /// <summary>
        /// Nullable here, while PedidoSeguimientoItemBuhoDTO.Fecha is required.
        /// </summary>
        public DateTime? Fecha { get; set; }
        public string? Cliente { get; set; }
        public int Lineas { get; set; }
        public decimal Unidades { get; set; }
        public string? Obsolmedorn { get; set; }
        /// <summary>Articulo u orden que coincidio con el buscado, cuando el pedido entro por ese campo.</summary>
        public string? Coincidencia { get; set; }
    }

    public class PedidoDetalleBuhoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
    {
        public int Numint { get; set; }
        public string Compro { get; set; } = string.Empty;
        public string Nrocom { get; set; } = string.Empty;
        public string? Cliente { get; set; }
        public DateTime? Fecha { get; set; }
        public string? Obsolmedorn { get; set; }
        /// <summary>
        /// A plain bool, so it is false unless set.
        /// </summary>
        public bool TomadoPorMi { get; set; }
        /// <summary>Cuantas lineas quedaron aparte.</summary>
        public int PendientesAparte { get; set; }
        public List<LineaPedidoBuhoDTO> Lineas { get; set; } = new();
        public List<SerialBuhoDTO> Seriales { get; set; } = new();
    }

    public class LineaPedidoBuhoDTO
    {
        public int Numint { get; set; }
        /// <summary>
        /// Numint together with Orden locates a line within its order.
        /// </summary>
        public int Orden { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public string? Codbar { get; set; }
        public decimal CantPedida { get; set; }
        /// <summary>
        /// Both quantities are decimals, so partial and fractional preparation fit; for example
        /// pedida 5 and preparada 3 leaves 2 to prepare.
        /// </summary>
        public decimal CantPreparada { get; set; }
        /// <summary>
        /// A short code here, whereas LineaCambioBuhoRequest.Estado is a string, so the two are not
        /// directly interchangeable.
        /// </summary>
        public short Estado { get; set; }
        public bool Conser { get; set; }
        public int Ubicacion { get; set; }
        public string? UbicacionCodigo { get; set; }
        public string? UbicacionNombre { get; set; }
        public int Hilo { get; set; }
        public short Deposito { get; set; }
        /// <summary>
        /// Holds int values, matching the type of SerialBuhoDTO.Nroser; starts empty.
        /// </summary>
        public List<int> SerialesLeidos { get; set; } = new();
    }

    public class SerialBuhoDTO
    {
        public int Nroser { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
    }

    public class LineaCambioBuhoRequest
    {
        public decimal Cantidad { get; set; }
        public string Estado { get; set; } = string.Empty;   // completo | parcial | nostock
        /// <summary>
        /// Starts empty, so a change with no serials sends an empty list rather than null.
        /// </summary>
        public List<int> Seriales { get; set; } = new();
    }

    public class FinalizarPedidoBuhoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
    {
        /// <summary>
        /// Cerrado is a bool, separate from the numeric Estado and its EstadoNombre text.
        /// </summary>
        public bool Cerrado { get; set; }
        public short Estado { get; set; }
        public string EstadoNombre { get; set; } = string.Empty;
        /// <summary>Cuantas lineas quedaron aparte.</summary>
        public int PendientesAparte { get; set; }
        public string Mensaje { get; set; } = string.Empty;
    }

    public class EventoPedidoBuhoDTO
    {
        public int Pedido { get; set; }
        public string Tipo { get; set; } = string.Empty;
        /// <summary>
        /// A required short, while UsuarioNombre is optional.
        /// </summary>
        public short Usuario { get; set; }
        public string? UsuarioNombre { get; set; }
        public string? Ubicacion { get; set; }
        public string? Codigo { get; set; }
        /// <summary>
        /// Nullable, so an event can carry no quantity at all, which is distinct from zero.
        /// </summary>
        public decimal? Cantidad { get; set; }
        public string? Mensaje { get; set; }
    }
}
