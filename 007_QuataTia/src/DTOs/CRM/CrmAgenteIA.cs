using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

/// <summary>
/// Los modos de un agente de IA (CRM, pantalla Ajustes → Agentes de IA).
/// </summary>
public static class CrmAgenteIAModos
{
    public const string Apagado = "apagado";            // no atiende ni sugiere
    public const string Atiende = "atiende";            // responde él mismo
    public const string FueraDeHorario = "fuera-horario"; // atiende solo fuera del horario
    public const string Sugiere = "sugiere";            // propone una respuesta para que la mande el humano

    /// <summary>
    /// Normalizar looks only through this array, so a new mode must be added here as well as
    /// declared.
    /// </summary>
    public static readonly string[] Todos = { Apagado, Atiende, FueraDeHorario, Sugiere };

    /// <summary>
    /// Trims the value and compares it ignoring case, then returns the stored lowercase form. A
    /// null, blank or unknown mode becomes Apagado, so a mistyped mode turns the agent off.
    /// </summary>
    public static string Normalizar(string? modo) =>
        Todos.FirstOrDefault(m => string.Equals(m, modo?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Apagado;
}

/// <summary>
/// Para qué sirve cada agente: ventas, soporte o cobranzas.
/// </summary>
public static class CrmAgenteIAPropositos
{
    public const string Ventas = "ventas";
    public const string Soporte = "soporte";
    public const string Cobranzas = "cobranzas";
    public static readonly string[] Todos = { Ventas, Soporte, Cobranzas };
}

/// <summary>
/// Un agente de IA del CRM, sin los secretos.
/// </summary>
public class CrmAgenteIADTO
{
    public string Clave { get; set; } = string.Empty;          // lo que va en «agente» del asistente
    public string Nombre { get; set; } = string.Empty;
    public string Proposito { get; set; } = CrmAgenteIAPropositos.Soporte;
    public string Modo { get; set; } = CrmAgenteIAModos.Apagado;
    /// <summary>
    /// Declared as short, so the user number must fit in a 16-bit value.
    /// </summary>
    public short Usuario { get; set; }                         // el [usuario] que firma las acciones
    public int AgenteCrm { get; set; }    // el agente al que se le asignan los chats
    /// <summary>
    /// An empty list means every channel, not none.
    /// </summary>
    public List<string> Canales { get; set; } = new();         // a qué canales responde; vacío = a cualquiera
    public bool AtiendeDesconocidos { get; set; } = true;      // que responda a quien no reconoce
    public string? Trato { get; set; }                         // la consigna: cómo le contesta a la gente
    public string? LoQueSabe { get; set; }                     // producto u oferta (texto libre)
    public string? Nunca { get; set; }                         // qué nunca promete
    public decimal MontoMaximoLink { get; set; }               // monto máximo de los links de pago

    // Modelo que usa este agente; vacío = el predeterminado.
    public string Modelo { get; set; } = string.Empty;

    // Herramientas que NO le ofrece al modelo. Vacío = todas.
    public List<string> HerramientasApagadas { get; set; } = new();
}

/// <summary>
/// Lo que trae la pantalla «Ajustes → Agentes de IA»: los catálogos de
/// la ficha de cada agente, la config editable, las plantillas y los avisos.
/// </summary>
public class CrmAgentesIAAjustesDTO
{
    public bool PuedeEditar { get; set; }
    public bool TieneIa { get; set; }                          // hay config de IA para el tenant
    // El gasto del mes en dólares.
    public decimal UsdMes { get; set; }
    public CrmAgentesIAConfigDTO Config { get; set; } = new();           // la config editable en vivo
    public List<CrmAgentePlantillaDTO> Plantillas { get; set; } = new(); // las plantillas de agentes
    public List<CrmCobrosOpcionDTO> Usuarios { get; set; } = new();
    public List<CrmCobrosOpcionDTO> Canales { get; set; } = new();
    public List<CrmCobrosOpcionDTO> Herramientas { get; set; } = new();
    public List<string> Avisos { get; set; } = new();
}

/// <summary>
/// La config editable de los agentes de IA.
/// </summary>
public class CrmAgentesIAConfigDTO
{
    public List<CrmAgenteIADTO> Agentes { get; set; } = new();
    /// <summary>
    /// A monthly spending cap in dollars, set against UsdMes in the settings screen.
    /// </summary>
    public decimal TopeUsdMes { get; set; }
    public int MaxRespuestasPorContactoDia { get; set; } = 30;
    /// <summary>
    /// The hours the agent stays quiet after a person answers in the chat.
    /// </summary>
    public int SilencioTrasPersonaHoras { get; set; } = 12;
    public List<int> FilasCrm { get; set; } = new();
}
