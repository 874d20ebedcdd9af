using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;

namespace SabioAPI.Services.CRM.AgentesIA;

/// <summary>Estado de una charla para el agente de la plataforma.</summary>
public sealed class CrmAgentesIACharla
{
    /// <summary>¿Cuántas veces respondió hoy?</summary>
    public int RespuestasDia { get; set; }

    /// <summary>¿Ya se avisó hoy que el agente llegó al tope? Una sola vez por charla: taparle cada réplica le estaba comiendo la charla al propio agente.</summary>
    public bool AvisoTope { get; set; }

    /// <summary>Presupuestos que el agente redactó hoy en esta charla.</summary>
    public int PresupuestosDia { get; set; }

    /// <summary>Operaciones o enlaces de pago que el agente generó hoy en esta charla.</summary>
    public int LinksDia { get; set; }

    /// <summary>Si el contacto vuelve a escribir antes de esto, el agente lo deja quieto.</summary>
    public DateTime? PausaHasta { get; set; }

    /// <summary>Charla (ticket) que el agente ya le entregó a una persona del staff: los mensajes que siguen en ella se quedan quietos.</summary>
    public int? TicketPasado { get; set; }

    /// <summary>Hasta cuándo llega lo que el agente ya miró de la charla. Se le pasa en la vuelta siguiente.</summary>
    public DateTime? AtendidoHasta { get; set; }

    /// <summary>Mensajes que el agente ya atendió, para no atender dos veces el mismo.</summary>
    public List<string> Atendidos { get; set; } = [];

    /// <summary>Fecha a la que va el contador de hoy; cambia a medianoche.</summary>
    public string Dia { get; set; } = string.Empty;
}

/// <summary>
/// Archivo de estado por cada charla: el agente de la plataforma lo lee y lo escribe.
/// </summary>
public sealed class CrmAgentesIACharlas
{
    /// <summary>Mensajes ya atendidos que se siguen recordando: alcanza para que nunca se vuelva a tomar uno, y no para crecer siempre.</summary>
    private const int Recordados = 200;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading of the state file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One semaphore per chat, kept for the life of this instance. The key has the same
    /// alias|chatId form as the queue key in CrmAgentesIAAtencion.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _candados = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Candado de la charla: dos vueltas no la contestan a la vez ni gastan el tope por partida doble.</summary>
    public SemaphoreSlim Candado(string alias, string chatId) => _candados.GetOrAdd(alias + "|" + chatId, _ => new SemaphoreSlim(1, 1));

    public CrmAgentesIACharla Leer(string alias, string chatId)
    {
        var ruta = Ruta(alias, chatId);
        CrmAgentesIACharla charla;
        try
        {
            // A missing file, or one holding the JSON literal null, gives a fresh state with
            // zeroed counters.
            charla = File.Exists(ruta) ? JsonSerializer.Deserialize<CrmAgentesIACharla>(File.ReadAllText(ruta), Json) ?? new CrmAgentesIACharla() : new CrmAgentesIACharla();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            MyLogger.logger.Error(ex, "CRM: no se pudo leer el estado del agente en la charla {Chat} de {Alias}", chatId, alias);
            charla = new CrmAgentesIACharla { PausaHasta = DateTime.Now.AddHours(1) }; // con el estado dañado, el agente se queda quieto una hora
        }

        // The daily reset happens on read, by local date. Atendidos, PausaHasta, TicketPasado and
        // AtendidoHasta carry over to the next day.
        var hoy = DateTime.Today.ToString("yyyy-MM-dd");
        if (charla.Dia != hoy)
        {
            charla.Dia = hoy;
            charla.RespuestasDia = 0;
            charla.AvisoTope = false;
            charla.PresupuestosDia = 0;
            charla.LinksDia = 0;
        }

        return charla;
    }

    public void Guardar(string alias, string chatId, CrmAgentesIACharla charla)
    {
        // Keeps only the newest 200 ids. Older ones are dropped from the front of the list.
        if (charla.Atendidos.Count > Recordados) { charla.Atendidos = charla.Atendidos[^Recordados..]; }

        var ruta = Ruta(alias, chatId);
        try
        {
            // Creates the alias folder on the first save of that alias.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // Atómico: a media escritura queda el archivo viejo, nunca uno a medias.
            File.WriteAllText(ruta + ".tmp", JsonSerializer.Serialize(charla, Json));
            File.Move(ruta + ".tmp", ruta, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Error(ex, "CRM: no se pudo grabar el estado del agente en la charla {Chat} de {Alias}", chatId, alias);
        }
    }

    /// <summary>El archivo de la charla: del chatId se limpia lo que no fuera seguro en un nombre de archivo.</summary>
    private static string Ruta(string alias, string chatId)
    {
        // Any character other than a letter, digit, '-' or '_' becomes '_'. Example: "54 9:11"
        // becomes "54_9_11".
        var seguro = new string(chatId.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        // The alias is trimmed and lowercased, so case variants of one alias share a folder, in
        // line with the case-insensitive lock keys.
        return Path.Combine(Comunes.FuncionesComunes.PUBLIC_PATH, "crm-agentes", alias.Trim().ToLowerInvariant(), seguro + ".json");
    }
}
