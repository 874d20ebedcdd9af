namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// Lo que Ralbetia necesita para responder por WhatsApp en nombre de una
/// universidad: el perfil que le da la voz y los números que tiene habilitados.
/// Uno por alias — cada universidad tiene su web, sus cursos y su voz, y nada se
/// mezcla.
/// </summary>
/// <remarks>
/// La <c>ApiKey</c> es la de la workspace en Zernio, no la de cada línea: la
/// misma clave atiende a todas las cuentas de WhatsApp, que se eligen por su
/// propio id al escribir (<c>WiaLineaGuardada.Cuenta</c>).
/// </remarks>
public sealed class WiaConfigGuardada
{
    /// <summary>El perfil que le da la voz a las respuestas.</summary>
    public string? PerfilZernio { get; set; }

    /// <summary>La clave de la workspace en Zernio.</summary>
    public string? ApiKey { get; set; }

    /// <summary>Para borrarla al volver a crearla.</summary>
    public string? ApiKeyId { get; set; }

    /// <summary>El secreto de los eventos de Zernio (<c>whsec_&lt;secret&gt;</c>):
    ///   el webhook no tiene JWT que lo precalifique, así que este secreto es lo
    ///   único que separa un mensaje de WhatsApp de quien adivine la URL.</summary>
    public string? WebhookSecret { get; set; }

    /// <summary>El webhook que se creó — para encender/apagar sin recrearlo.</summary>
    public string? WebhookId { get; set; }

    /// <summary>Las líneas de esta universidad. La <c>Cuenta</c> manda: por dónde
    ///   entró el mensaje se responde, sin importar el teléfono desde el que escriben.</summary>
    public List<WiaLineaGuardada> Lineas { get; set; } = new();
}

/// <summary>Un número de una universidad.</summary>
public sealed class WiaLineaGuardada
{
    /// <summary>
    /// Part of the history file name and the lock key; only letters, digits, - and _ survive there.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Sin el +.</summary>
    public string Numero { get; set; } = string.Empty;

    /// <summary>
    /// Default country when none is given.
    /// </summary>
    public string Pais { get; set; } = "US";

    /// <summary>La cuenta de WhatsApp en Zernio: a esta se le pegan los mensajes.</summary>
    public string? Cuenta { get; set; }

    /// <summary>El id del número.</summary>
    public string? NumeroId { get; set; }

    /// <summary>
    /// Display name for the line.
    /// </summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>comercial, soporte, becas, notificaciones.</summary>
    public string Rol { get; set; } = "comercial";

    /// <summary>apagado, atiende, fuera-horario. Apagado o con horario abierto: el
    ///   asistente calla y un humano toma la conversación.</summary>
    public string Modo { get; set; } = "atiende";

    /// <summary>Lo que gastó el número ese mes, en USD.</summary>
    public decimal NumeroUsdMes { get; set; }

    /// <summary>
    /// Local time at creation; a deserialised line keeps the stored value.
    /// </summary>
    public DateTime Alta { get; set; } = DateTime.Now;
}
