using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

/// <summary>La conversación de la que se parte para proponer las tareas.</summary>
public class CrmPlannerDesdeMailDTO
{
    public string Buzon { get; set; } = string.Empty;
    public string MensajeId { get; set; } = string.Empty;
}

/// <summary>
/// Lo que la IA leyó de la conversación, la cuenta del cliente y los pasos
/// que propone: nada se guarda hasta que el responsable los revisa y confirma.
/// </summary>
public class CrmPlannerPropuestaDTO : ResponseModelDTO
{
    public string Asunto { get; set; } = string.Empty;
    public List<string> Participantes { get; set; } = [];
    public int Mensajes { get; set; }
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    /// <summary>Cuánto de esa conversación se leyó en realidad, por si estaba Selrovik caído.</summary>
    public bool ConSelrovik { get; set; }
    public string? Conversacion { get; set; }

    public string? Resumen { get; set; }
    public List<string> Puntos { get; set; } = [];

    /// <summary>
    /// Lo que pide el remitente (si manda varios mails para lo mismo no hace falta
    /// mirar al principio para entender por qué se hizo la oportunidad), sus datos
    /// (por quién preguntar si se llama) y en qué cuenta cae según esos datos. Para
    /// una consola o un pedido de soporte el dominio no ayuda y los datos tampoco,
    /// así que el seguro se queda afuera y el responsable confirma.
    /// </summary>
    public string? Pedido { get; set; }
    public string? RemitenteNombre { get; set; }
    public string? RemitenteDireccion { get; set; }
    public CuentaAgendaItemDTO? Cliente { get; set; }
    public bool ClienteSeguro { get; set; }
    public string? ClienteMotivo { get; set; }

    /// <summary>Lo que ya estaba planeado sobre esa cuenta, por si es el mismo pedido del mismo cliente.</summary>
    public List<CrmPlannerTareaDeMailDTO> Existentes { get; set; } = [];

    /// <summary>Para qué son estos pasos; de ahí cae en una relación y se ve distinto en el listado.</summary>
    public int Tipo { get; set; }
    public List<CrmPlannerTareaPropuestaDTO> Tareas { get; set; } = [];

    /// <summary>El adjunto que el remitente original mandó y que esta propuesta puede traerse.</summary>
    public List<CrmPlannerMailArchivoDTO> Archivos { get; set; } = [];

    /// <summary>Las obsolmedornes que hay que atender antes de confirmar, si es que hay.</summary>
    public List<string> Avisos { get; set; } = [];
}

/// <summary>En qué paso va la propuesta de Planner, para el mensajito de la espera.</summary>
public class CrmPlannerProgresoDTO
{
    public string Paso { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
    public CrmPlannerPropuestaDTO? Propuesta { get; set; }
}

/// <summary>
/// Un adjunto del mensaje o de la conversación: lo que hace falta para
/// traérselo a Planner (el mensaje y el número de la parte en el MIME).
/// </summary>
public class CrmPlannerMailArchivoDTO
{
    public string Buzon { get; set; } = string.Empty;
    public string MensajeId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Tipo { get; set; }
    public long Bytes { get; set; }
    /// <summary>De qué mensaje viene, cuando se lista la conversación entera.</summary>
    public string? De { get; set; }
    public DateTime? Fecha { get; set; }
    public string? Resumen { get; set; }
    /// <summary>Para abrir en el localhost: la instalación local no es la misma que la VPN.</summary>
    public string? NoLeido { get; set; }
    /// <summary>
    /// Each attachment starts selected; the responsible person unticks the ones that should not be
    /// brought in.
    /// </summary>
    public bool Adjuntar { get; set; } = true;
}

/// <summary>Un paso propuesto, listo para que el responsable lo retoque.</summary>
public class CrmPlannerTareaPropuestaDTO
{
    public string Titulo { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    /// <summary>Cómo se terminó de concretar: lo que falta para poder arrancar.</summary>
    public List<string> Pasos { get; set; } = [];
    public int Prioridad { get; set; } = CrmPlanner.PrioridadMedia;
    public List<string> Etiquetas { get; set; } = [];
    public DateTime? Vencimiento { get; set; }
    public int Responsable { get; set; }
}

/// <summary>Una tarea que ya estaba planeada sobre la cuenta.</summary>
public class CrmPlannerTareaDeMailDTO
{
    public int Numero { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public bool Realizada { get; set; }
}

/// <summary>
/// Las tareas que el responsable confirma. Lleva la conversación de origen para
/// dejar el enlace al correo y para adjuntarle los otros correos del mismo caso.
/// </summary>
public class CrmPlannerCrearDesdeMailDTO
{
    public string Buzon { get; set; } = string.Empty;
    public string MensajeId { get; set; } = string.Empty;
    public string Asunto { get; set; } = string.Empty;
    public string? Conversacion { get; set; }
    public string? Remitente { get; set; }
    public string? Link { get; set; }
    /// <summary>La cuenta que aprobó el responsable, que manda sobre la sugerida.</summary>
    public int Cuenta { get; set; }
    /// <summary>Acuerdo de cada paso, salvo que la conversación diga otra cosa en particular.</summary>
    public int Tipo { get; set; }
    public string? Contexto { get; set; }
    public List<CrmPlannerTareaPropuestaDTO> Tareas { get; set; } = [];
    /// <summary>Lo que el responsable decidió sumar a esta cuenta, con el mismo aviso de las tareas.</summary>
    public List<CrmPlannerMailArchivoDTO> Archivos { get; set; } = [];
}

/// <summary>
/// La siguiente vuelta de la misma conversación sobre una tarea que ya estaba
/// hecha: el correo se adjunta y el paso se reabre, sin crear una tarea de más.
/// </summary>
public class CrmPlannerSumarDesdeMailDTO
{
    public string Buzon { get; set; } = string.Empty;
    public string MensajeId { get; set; } = string.Empty;
    public string Asunto { get; set; } = string.Empty;
    public string? Conversacion { get; set; }
    public string? Remitente { get; set; }
    public int Tarea { get; set; }
    public string? Contexto { get; set; }
    /// <summary>Lo que viene con el mensaje; la tarea ya guardó lo anterior.</summary>
    public List<CrmPlannerMailArchivoDTO> Archivos { get; set; } = [];
}

/// <summary>Qué se terminó de crear, para contárselo al responsable en vez de soltarlo.</summary>
public class CrmPlannerCreadasDTO : ResponseModelDTO
{
    public int Cuenta { get; set; }
    public string CuentaNombre { get; set; } = string.Empty;
    public List<int> Numeros { get; set; } = [];
    public List<string> Avisos { get; set; } = [];
}

/// <summary>Apunta de vuelta a la conversación para mostrarla o poder rehacerla.</summary>
public class CrmPlannerOrigenMailDTO
{
    public string Buzon { get; set; } = string.Empty;
    public string MensajeId { get; set; } = string.Empty;
    public string Asunto { get; set; } = string.Empty;
    public string? Conversacion { get; set; }
    public string? Remitente { get; set; }
    public string? Link { get; set; }
    public DateTime Fecha { get; set; }
}
