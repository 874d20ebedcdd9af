/*
 * Describes the live view of devices. EstadoEquipoBuhoRequest is what a device sends about its
 * current screen. EquiposVivoBuhoDTO is the full response: a device list, a Hoy summary, hourly
 * series, recent events and repeated shortages. EquiposStreamBuhoDTO carries single updates, each
 * holding a device or an event. The smaller types are shared building blocks: ResumenEquipoBuhoDTO
 * for totals, TramoBuhoDTO for time bands, EventoEquipoBuhoDTO for events and TareaEquipoBuhoDTO
 * for a device's current task.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

// Lo que el equipo manda: Pantalla dice que esta viendo.
public class EstadoEquipoBuhoRequest
{
    public string Pantalla { get; set; } = string.Empty;
    /// <summary>
    /// Only Pantalla is non-nullable; every other field here may be left out by the device.
    /// </summary>
    public int? Pedido { get; set; }
    public string? Referencia { get; set; }
    public string? Detalle { get; set; }
    /// <summary>
    /// Hechos and Total are separate optional ints, so progress can be sent with only one of them
    /// filled.
    /// </summary>
    public int? Hechos { get; set; }
    public int? Total { get; set; }
    public string? Sugerida { get; set; }
}

public class EquiposVivoBuhoDTO : ResponseModelDTO
{
    public DateTime Ahora { get; set; }
    public List<EquipoBuhoDTO> Equipos { get; set; } = new();
    public ResumenEquipoBuhoDTO Hoy { get; set; } = new();
    public List<int> PedidosPorHora { get; set; } = new();
    public List<double> LineasPorHora { get; set; } = new();
    public List<EventoEquipoBuhoDTO> Ultimos { get; set; } = new();
    public List<FaltanteRepetidoBuhoDTO> Faltantes { get; set; } = new();
    public bool AdministraPermisos { get; set; }
    /// <summary>
    /// Nullable, unlike Hoy, which always holds an object; readers must check SemanaPasada before
    /// comparing against it.
    /// </summary>
    public ResumenEquipoBuhoDTO? SemanaPasada { get; set; }
    /// <summary>
    /// Both rates are nullable, so a missing value stays apart from a rate of zero.
    /// </summary>
    public double? RitmoUltimaHora { get; set; }
    public double? RitmoMes { get; set; }
}

public class EquipoBuhoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Null when there is no live data for the device; Hoy and Franja still hold a summary and a
    /// band list.
    /// </summary>
    public EquipoVivoBuhoDTO? Vivo { get; set; }
    public ResumenEquipoBuhoDTO Hoy { get; set; } = new();
    public List<TramoBuhoDTO> Franja { get; set; } = new();
    public DateTime? UltimoUso { get; set; }
    public string? UltimoOperario { get; set; }
    public int? UltimoUsoPedidos { get; set; }
    public string? Modelo { get; set; }
    public string? Version { get; set; }
}

public class FaltanteRepetidoBuhoDTO
{
    public string Codart { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    /// <summary>
    /// Veces counts occurrences, while Equipos below counts distinct devices, so Veces is at least
    /// as large whenever both are filled from the same events.
    /// </summary>
    public int Veces { get; set; }
    // Sobre cuantos equipos distintos.
    public int Equipos { get; set; }
    public DateTime Ultima { get; set; }
    public List<string> Posiciones { get; set; } = new();
    public string? DondeHay { get; set; }
}

public class EquipoVivoBuhoDTO
{
    /// <summary>
    /// Id and Nombre repeat those of EquipoBuhoDTO, so this live record still identifies its device
    /// when it is sent alone in EquiposStreamBuhoDTO.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Modelo { get; set; }
    public string? Version { get; set; }
    public string? So { get; set; }
    public string? Lector { get; set; }
    public bool Conectado { get; set; }
    public DateTime? UltimoContacto { get; set; }
    /// <summary>
    /// Nullable next to the Conectado flag, so a disconnection time exists only when one was
    /// recorded.
    /// </summary>
    public DateTime? DesconectadoDesde { get; set; }
    public bool EnSegundoPlano { get; set; }
    public DateTime? ActivoDesde { get; set; }
    /// <summary>
    /// A short, the same type as PermisosOperarioBuhoDTO.Usuario.
    /// </summary>
    public short? Usuario { get; set; }
    public string? Operario { get; set; }
    public string? Pantalla { get; set; }
    public TareaEquipoBuhoDTO? Tarea { get; set; }
    public string? Sugerida { get; set; }
    public int? Bateria { get; set; }
    /// <summary>
    /// Nullable bool, so there are three states: charging, not charging, and unknown.
    /// </summary>
    public bool? Cargando { get; set; }
    public double? BateriaPorHora { get; set; }
    public string? Red { get; set; }
    public int? Senal { get; set; }
    public int? Cola { get; set; }
    /// <summary>
    /// Starts as an empty list, never null by default.
    /// </summary>
    public List<TramoBuhoDTO> Cortes { get; set; } = new();
}

public class TareaEquipoBuhoDTO
{
    public int? Pedido { get; set; }
    public string? Numero { get; set; }
    public string? Cliente { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string? Referencia { get; set; }
    public string? Detalle { get; set; }
    /// <summary>
    /// Hechas of Total, for example 3 of 8, gives the task's progress; both are plain ints and
    /// default to 0.
    /// </summary>
    public int Hechas { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Desde is required while UltimaAccion is nullable, so a task can have a start but no action
    /// yet.
    /// </summary>
    public DateTime Desde { get; set; }
    public DateTime? UltimaAccion { get; set; }
    public string? UltimaPosicion { get; set; }
    public string? ProximaPosicion { get; set; }
}

public class ResumenEquipoBuhoDTO
{
    public int Pedidos { get; set; }
    public int Lineas { get; set; }
    /// <summary>
    /// Decimal rather than int, so fractional units survive.
    /// </summary>
    public decimal Unidades { get; set; }
    public int SinStock { get; set; }
    public int Salteadas { get; set; }
    public int Devueltos { get; set; }
    public int Reposiciones { get; set; }
    public int Conteos { get; set; }
    public int Pickeos { get; set; }
    public double MinutosPreparando { get; set; }
    public double MinutosActivo { get; set; }

    /// <summary>
    /// The figures from here down are nullable, unlike the counters above, so readers must handle a
    /// missing value; only the counters are always numbers.
    /// </summary>
    public double? LineasPorHora { get; set; }
    public double? SegundosPorPedido { get; set; }
    public double? LineasPorPedido { get; set; }
    public double? Uso { get; set; }
    public double? SinStockParte { get; set; }
}

public class TramoBuhoDTO
{
    public string Tipo { get; set; } = string.Empty;
    public DateTime Desde { get; set; }
    /// <summary>
    /// A null Hasta leaves the band without an end time.
    /// </summary>
    public DateTime? Hasta { get; set; }
    public string? Texto { get; set; }
    public int? Pedido { get; set; }
}

public class EventoEquipoBuhoDTO
{
    public string Tipo { get; set; } = string.Empty;
    public DateTime Momento { get; set; }
    public string? EquipoId { get; set; }
    public string? Equipo { get; set; }
    public string? Operario { get; set; }
    public int? Pedido { get; set; }
    /// <summary>
    /// Texto is non-nullable and starts empty, unlike the nullable identifying fields above.
    /// </summary>
    public string Texto { get; set; } = string.Empty;
}

public class EquiposStreamBuhoDTO
{
    /// <summary>
    /// Equipo and Evento are both nullable, so a reader should check Tipo and the matching field
    /// before use.
    /// </summary>
    public string Tipo { get; set; } = string.Empty;
    public DateTime Ahora { get; set; }
    public EquipoVivoBuhoDTO? Equipo { get; set; }
    public EventoEquipoBuhoDTO? Evento { get; set; }
}
