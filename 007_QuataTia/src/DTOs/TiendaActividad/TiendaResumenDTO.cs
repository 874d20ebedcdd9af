using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.TiendaActividad;

/// <summary>Los KPIs de un período. Visitas y carritos sin pedido son aproximados: se reconstruyen desde los eventos.</summary>
public class TiendaKpisDTO
{
    public int Visitas { get; set; }          // visitas al portal (agrupadas con el intervalo)
    public int Cuentas { get; set; }          // de ellas, con clave
    public int Pedidos { get; set; }
    public decimal Importe { get; set; }
    /// <summary>
    /// A percentage, not a fraction: 3 orders out of 60 visits gives 5, not 0.05.
    /// </summary>
    public decimal Conversion { get; set; }    // % de visitas que terminaron en pedido
    public decimal TicketPromedio { get; set; }
    /// <summary>
    /// Visits with a single action are left out, so one-click visits don't pull the average down to
    /// zero.
    /// </summary>
    public decimal MinutosPromedio { get; set; }  // duración promedio de las visitas con dos o más acciones
    public int Busquedas { get; set; }
    public int BusquedasSinResultado { get; set; }
    /// <summary>
    /// Counted from the events and not from stored carts, so the figure can be off in either
    /// direction.
    /// </summary>
    public int CarritosSinPedido { get; set; }     // aproximado: agregaron y no hubo pedido después
    public int IngresosFallidos { get; set; }      // claves que no entraron: intentos mal escritos o cuentas equivocadas
}

/// <summary>Un día del período, para el gráfico comparativo.</summary>
public class TiendaDiaDTO
{
    public DateTime Fecha { get; set; }
    public int Visitas { get; set; }
    public int Pedidos { get; set; }
    public decimal Importe { get; set; }
    /// <summary>
    /// PedidosCliente and PedidosVendedor split the orders by who placed them.
    /// </summary>
    public int PedidosCliente { get; set; }
    public int PedidosVendedor { get; set; }
    public int Busquedas { get; set; }
}

/// <summary>En cuántas visitas aparece cada paso del recorrido.</summary>
public class TiendaEmbudoDTO
{
    /// <summary>
    /// Each step counts visits, not events: a visit with five searches adds one to Buscaron.
    /// </summary>
    public int Visitas { get; set; }
    public int Buscaron { get; set; }
    public int VieronFicha { get; set; }
    public int Agregaron { get; set; }
    public int Pidieron { get; set; }
}

/// <summary>Una porción: dispositivo, origen, vendedores.</summary>
public class TiendaPorcionDTO
{
    /// <summary>
    /// Holds the device, origin or seller value, depending on which list the slice belongs to.
    /// </summary>
    public string Clave { get; set; } = "";
    public int Visitas { get; set; }
    public int Pedidos { get; set; }
    public decimal Importe { get; set; }
}

/// <summary>Algo para mirar: avisos y novedades de clientes.</summary>
public class TiendaAvisoDTO
{
    /// <summary>Aviso | NoEntran | EntranNoMiran | SinPedido | Pico.</summary>
    public string? Seccion { get; set; }
    /// <summary>
    /// Nivel only takes the three values listed; any other string falls outside what the screen
    /// expects.
    /// </summary>
    public string Tipo { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Detalle { get; set; } = "";
    public string Nivel { get; set; } = "info"; // error | aviso | info
    /// <summary>La cuenta donde hacer clic, si corresponde.</summary>
    public int? Cuenta { get; set; }
    /// <summary>La clave que usó y no entró. De la sección NoEntran.</summary>
    public string? Clave { get; set; }
}

public class TiendaResumenDTO : ResponseModelDTO
{
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    /// <summary>
    /// Anterior holds the same KPIs for the previous period, for side-by-side comparison with
    /// Actual.
    /// </summary>
    public TiendaKpisDTO Actual { get; set; } = new();
    public TiendaKpisDTO Anterior { get; set; } = new();
    public List<TiendaDiaDTO> Dias { get; set; } = [];
    /// <summary>
    /// Same layout as Dias, covering the previous period, so both series can go on one chart.
    /// </summary>
    public List<TiendaDiaDTO> DiasAnterior { get; set; } = [];
    public TiendaEmbudoDTO Embudo { get; set; } = new();
    /// <summary>[dia de la semana][hora] = visitas.</summary>
    public List<List<int>> Calor { get; set; } = [];
    public List<TiendaPorcionDTO> Dispositivos { get; set; } = [];
    public List<TiendaPorcionDTO> Origenes { get; set; } = [];
    /// <summary>Quién hizo el pedido en cada visita: cuenta sola, cuenta con vendedor, o vendedor por la clave</summary>
    public List<TiendaPorcionDTO> QuienPide { get; set; } = [];
    /// <summary>Artículos con más accesos e importe.</summary>
    public List<TiendaArticuloFilaDTO> TopArticulos { get; set; } = [];
    public List<TiendaBusquedaFilaDTO> TopBusquedas { get; set; } = [];
    /// <summary>
    /// A count of visits open right now, not a flag.
    /// </summary>
    public int EnLaTienda { get; set; }
    public List<TiendaAvisoDTO> ParaMirar { get; set; } = [];
}

/// <summary>Una visita en la lista, con su resumen.</summary>
public class TiendaVisitaFilaDTO
{
    public int Numero { get; set; }
    public DateTime Inicio { get; set; }
    /// <summary>
    /// Ultimo minus Inicio gives how long the visit lasted.
    /// </summary>
    public DateTime Ultimo { get; set; }
    /// <summary>1 cuenta, 2 vendedor</summary>
    public short TipoUsuario { get; set; }
    public int? Cuenta { get; set; }
    public string? CuentaNombre { get; set; }
    public short? Vendedor { get; set; }
    public string? VendedorNombre { get; set; }
    public string? Dispositivo { get; set; }
    public string? Navegador { get; set; }
    public string? Origen { get; set; }
    public string? Ip { get; set; }
    public int Pantallas { get; set; }
    public int Busquedas { get; set; }
    public int Vistos { get; set; }
    public int Agregados { get; set; }
    public int Pedidos { get; set; }
    public decimal Total { get; set; }
    /// <summary>La visita sigue abierta.</summary>
    public bool Abierta { get; set; }
    /// <summary>Descripción del último evento</summary>
    public string? UltimaAccion { get; set; }
}

/// <summary>El detalle de una visita: sus eventos, para leer el paso a paso.</summary>
public class TiendaVisitaDetalleDTO : ResponseModelDTO
{
    public TiendaVisitaFilaDTO Visita { get; set; } = new();
    public List<TiendaEventoFilaDTO> Eventos { get; set; } = [];
}

/// <summary>Un evento para mostrar.</summary>
public class TiendaEventoFilaDTO
{
    /// <summary>
    /// long rather than int, because the events table grows much faster than the visits table.
    /// </summary>
    public long Numero { get; set; }
    /// <summary>
    /// Null when the event isn't tied to any visit.
    /// </summary>
    public int? Sesion { get; set; }
    public DateTime Fecha { get; set; }
    public int? Cuenta { get; set; }
    public string? CuentaNombre { get; set; }
    public string Tipo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    /// <summary>De dónde vino la acción: cuenta o vendedor.</summary>
    public short? TipoUsuario { get; set; }
    public string? Quien { get; set; }
    public string? Codart { get; set; }
    public string? Articulo { get; set; }
    public decimal? Cantidad { get; set; }
    public decimal? Importe { get; set; }
    public int? Numint { get; set; }
    public string? Texto { get; set; }
    public int? Resultado { get; set; }
    public string? Datos { get; set; }
}

/// <summary>Estado en vivo: lo de hoy y las visitas pasando ahora.</summary>
public class TiendaVivoDTO : ResponseModelDTO
{
    public int VisitasHoy { get; set; }
    public int PedidosHoy { get; set; }
    public decimal ImporteHoy { get; set; }
    public int CarritosHoy { get; set; }
    public List<TiendaVisitaFilaDTO> Abiertas { get; set; } = [];
    public List<TiendaEventoFilaDTO> Ultimos { get; set; } = [];
    /// <summary>El momento de ahora sale de acá, sin depender de la hora de cada máquina.</summary>
    public DateTime Ahora { get; set; }
}

/// <summary>Lo que mandaron al grupo del stream: un evento suelto y/o la visita que recién abrió.</summary>
public class TiendaStreamDTO
{
    /// <summary>
    /// Either field can be null; Tipo says which one to read.
    /// </summary>
    public TiendaEventoFilaDTO? Evento { get; set; }
    public TiendaVisitaFilaDTO? Visita { get; set; }
    public DateTime Ahora { get; set; }
    /// <summary>evento | visita</summary>
    public string Tipo { get; set; } = "";
}
