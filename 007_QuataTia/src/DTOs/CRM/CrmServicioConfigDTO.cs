namespace QuataTia.DTOs.CRM;

/// <summary>
/// Service settings for one account. An empty EstadosCierre or Prioridades list falls back to the
/// built-in behaviour.
/// </summary>
public class CrmServicioConfigDTO
{
    /// <summary>
    /// When set, only the ticket's owner may close it.
    /// </summary>
    public bool SoloDuenoCierra { get; set; }
    /// <summary>
    /// When set, reopening a ticket asks for a reason.
    /// </summary>
    public bool ReabrirConMotivo { get; set; }
    public bool EncuestaAlCerrar { get; set; }
    public string? TextoEncuesta { get; set; }

    public bool ResumenAlCerrar { get; set; }

    public bool ClasificarEntrantes { get; set; }

    /// <summary>
    /// Los audios de WhatsApp y Telegram se pasan a texto.
    /// </summary>
    public bool TranscribirAudios { get; set; }

    /// <summary>Qué se manda al recordar un pendiente. Lleva <c>{{contacto}}</c> y <c>{{ticket}}</c>.</summary>
    public string? SeguimientoTextoRecordatorio { get; set; }

    /// <summary>Qué buzón del CRM se mantiene al día. Vacío: el principal.</summary>
    public string? BuzonCrm { get; set; }

    /// <summary>
    /// The user the mailbox is kept under; null when none is assigned.
    /// </summary>
    public short? UsuarioBuzonCrm { get; set; }

    /// <summary>El nombre con el que figura, para ver de qué se trata sin consultarlo de nuevo.</summary>
    public string? UsuarioBuzonCrmNombre { get; set; }

    /// <summary>Si el usuario puede cambiar esta configuración.</summary>
    public bool PuedeEditar { get; set; }
    /// <summary>
    /// Starts with its own copy of the default table, so changing it never touches another
    /// instance.
    /// </summary>
    public List<CrmPrioridadDTO> Prioridades { get; set; } = CrmPrioridades.PorDefecto();

    /// <summary>
    /// Los estados que hacen que el ticket se considere cerrado. Lista vacía = el comportamiento de siempre:
    /// se deduce por el nombre.
    /// </summary>
    public List<int> EstadosCierre { get; set; } = [];

    /// <summary>Avisar a un contacto que dejó una consulta sin respuesta.</summary>
    public bool Seguimiento { get; set; } = true;

    /// <summary>Horas de silencio desde su último mensaje para recordarle.</summary>
    public int SeguimientoHorasSinRespuesta { get; set; } = 48;

    /// <summary>Horas que van desde el recordatorio hasta cerrarle la consulta.</summary>
    public int SeguimientoHorasParaCerrar { get; set; } = 2;

    /// <summary>
    /// Once any closing state is configured, the name is ignored entirely; with none configured,
    /// only the name counts.
    /// </summary>
    public bool EsCierre(int estado, string? nombre)
        => EstadosCierre.Count > 0 ? EstadosCierre.Contains(estado) : CrmPrioridades.EsNombreDeCierre(nombre);

    /// <summary>Si no se cargó nada, la misma tabla de siempre.</summary>
    public CrmPrioridadDTO Prioridad(int? numero)
        => Prioridades.FirstOrDefault(p => p.Numero == (numero ?? CrmPrioridades.Normal))
        ?? Prioridades.FirstOrDefault(p => p.Numero == CrmPrioridades.Normal)
        ?? CrmPrioridades.PorDefecto()[CrmPrioridades.Normal - 1];
}

/// <summary>
/// Qué tan rápido se quiere contestar y resolver un ticket. De 1 a 4; 1 es el más urgente.
/// </summary>
public class CrmPrioridadDTO
{
    /// <summary>
    /// 1 to 4, matching the CrmPrioridades constants; Prioridad() looks entries up by this value.
    /// </summary>
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// Minutos máximos hasta la primera contestación.
    /// </summary>
    public int PrimeraRespuestaMinutos { get; set; }

    /// <summary>Horas máximas para cerrar el ticket.</summary>
    public int ResolucionHoras { get; set; }
}

/// <summary>
/// Priority numbers and the built-in table. A lower number is more urgent.
/// </summary>
public static class CrmPrioridades
{
    /// <summary>
    /// The table in PorDefecto is ordered by Numero, so PorDefecto()[Normal - 1] is the Normal
    /// entry; keep that order if rows are added.
    /// </summary>
    public const int Urgente = 1;
    public const int Alta = 2;
    public const int Normal = 3;
    public const int Baja = 4;

    /// <summary>
    /// Builds a new list on every call, so callers can change it freely.
    /// </summary>
    public static List<CrmPrioridadDTO> PorDefecto() =>
    [
        new() { Numero = Urgente, Nombre = "Urgente", PrimeraRespuestaMinutos = 15,   ResolucionHoras = 4 },
        new() { Numero = Alta,    Nombre = "Alta",    PrimeraRespuestaMinutos = 60,   ResolucionHoras = 24 },
        new() { Numero = Normal,  Nombre = "Normal",  PrimeraRespuestaMinutos = 240,  ResolucionHoras = 72 },
        new() { Numero = Baja,    Nombre = "Baja",    PrimeraRespuestaMinutos = 1440, ResolucionHoras = 168 }
    ];

    /// <summary>Si el nombre del estado indica que el ticket ya está cerrado.</summary>
    public static bool EsNombreDeCierre(string? nombre)
    {
        // Blank or null means "not closed", never an exception.
        var v = nombre?.Trim();
        if (string.IsNullOrEmpty(v))
            return false;

        // Only an exact whole-name match counts (ignoring case and surrounding spaces);
        // "Finalizado parcial" does not.
        return v.Equals("Finalizado", StringComparison.OrdinalIgnoreCase)
            || v.Equals("Cancelado", StringComparison.OrdinalIgnoreCase)
            || v.Equals("Invalidado", StringComparison.OrdinalIgnoreCase)
            || v.Equals("Facturado", StringComparison.OrdinalIgnoreCase)
            || v.Equals("Perdido", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Request to change a ticket's priority.
/// </summary>
public class CambiarPrioridadRequestDTO
{
    /// <summary>Null = sin prioridad.</summary>
    public int? Prioridad { get; set; }
}

/// <summary>
/// Lo que dice el IA del CRM de una consulta: a quién le compete, qué tan urgente es,
/// si quiere comprar.
/// </summary>
public class CrmTriageDTO
{
    /// <summary>El motivo, por su número. Null = no encaja con ninguno: lo mira una persona.</summary>
    public int? MotivoNumero { get; set; }

    /// <summary>
    /// El nombre del motivo tal como figura.
    /// </summary>
    public string? MotivoNombre { get; set; }

    /// <summary>Si es de ventas, para dejarlo en el embudo de una vez.</summary>
    public bool? EsVenta { get; set; }

    /// <summary>Si está molesto.</summary>
    public bool Molesto { get; set; }

    /// <summary>De 1 a 4.</summary>
    public int Prioridad { get; set; } = CrmPrioridades.Normal;

    /// <summary>El resumen de lo que pide.</summary>
    public string Resumen { get; set; } = string.Empty;

    /// <summary>
    /// When the triage was run.
    /// </summary>
    public DateTime Fecha { get; set; }

    /// <summary>
    /// Hasta qué mensaje del cliente se clasificó.
    /// </summary>
    public string? HastaMensajeId { get; set; }
}

/// <summary>Los números del período y del anterior, para mirarlos juntos.</summary>
public class CrmTableroDTO
{
    /// <summary>
    /// Start of the current period; Anterior holds the period before it.
    /// </summary>
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public CrmTableroPeriodoDTO Actual { get; set; } = new();
    public CrmTableroPeriodoDTO Anterior { get; set; } = new();

    /// <summary>Los abiertos ahora, agrupados por antigüedad.</summary>
    public List<CrmTableroCantidadDTO> BacklogPorAntiguedad { get; set; } = [];

    /// <summary>Los tickets abiertos que ya superaron el plazo de su prioridad.</summary>
    public int AbiertosFueraDeTiempo { get; set; }

    /// <summary>Todos los tickets abiertos ahora.</summary>
    public int Abiertos { get; set; }

    /// <summary>
    /// One row per agent for the current period.
    /// </summary>
    public List<CrmTableroAgenteDTO> Agentes { get; set; } = [];

    public List<CrmTableroCantidadDTO> PorMotivo { get; set; } = [];
    public List<CrmTableroCantidadDTO> PorCanal { get; set; } = [];

    public List<CrmTableroCantidadDTO> PorOrigen { get; set; } = [];
    public List<CrmTableroCantidadDTO> PorHora { get; set; } = [];
    public List<CrmTableroCantidadDTO> PorDia { get; set; } = [];
    /// <summary>De los cerrados: cómo lo calificó el cliente.</summary>
    public List<CrmTableroCantidadDTO> Encuesta { get; set; } = [];
}

/// <summary>
/// Figures for one period of the dashboard.
/// </summary>
public class CrmTableroPeriodoDTO
{
    public int Entraron { get; set; }
    public int Cerrados { get; set; }

    /// <summary>Minutos hasta la primera contestación de una persona.</summary>
    public double? PrimeraRespuestaMediana { get; set; }
    /// <summary>
    /// The 90th percentile of the same minutes; null when nothing was answered.
    /// </summary>
    public double? PrimeraRespuestaP90 { get; set; }

    /// <summary>Del total de cerrados, cuántos se contestaron dentro de la prioridad.</summary>
    public double? DentroDeTiempo { get; set; }

    /// <summary>Horas entre la apertura y el cierre.</summary>
    public double? ResolucionMediana { get; set; }

    /// <summary>Cuántos se cerraron y después alguien los volvió a abrir.</summary>
    public int Reabiertos { get; set; }

    /// <summary>
    /// How many times tickets were handed to another agent.
    /// </summary>
    public int Delegaciones { get; set; }
    public int Encuestas { get; set; }
    public double? EncuestaPromedio { get; set; }

    /// <summary>De las encuestas, qué porcentaje respondió 4 o 5.</summary>
    public double? Satisfechos { get; set; }
}

/// <summary>
/// A label with its count, shared by every breakdown on the dashboard.
/// </summary>
public class CrmTableroCantidadDTO
{
    public string Etiqueta { get; set; } = string.Empty;
    public int Cantidad { get; set; }
}

public class CrmTableroAgenteDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Abiertos { get; set; }
    public int Cerrados { get; set; }

    /// <summary>Los mensajes que mandó, en el período.</summary>
    public int Mensajes { get; set; }

    /// <summary>
    /// Median minutes to this agent's first reply; null when there is nothing to measure.
    /// </summary>
    public double? PrimeraRespuestaMediana { get; set; }
}
