/*
 * Settings for the WhatsApp channel: WhatsAppSettings holds the company alias plus the agent and
 * account ids the channel works under, and nests the gateway settings with the API address,
 * credentials, webhook, approved message templates and sandbox switch. ApiKey and WebhookSecret
 * carry JsonIgnore, so System.Text.Json skips them in both directions, when writing these objects
 * to JSON and when reading them back.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SabioAPI.SabioIA.ConfigModels;

public class WhatsAppSettings
{
    [Description("Configuración del canal de WhatsApp vía Zernio (Cloud API oficial de Meta).")]
    public ZernioSettings Zernio { get; set; } = new();

    /// <summary>
    /// Nullable and without an initializer, so it stays null until it is configured.
    /// </summary>
    [Description("Alias de la empresa contra la que trabaja el canal de WhatsApp (bandeja, tickets y catálogo).")]
    public string? DefaultAlias { get; set; }

    /// <summary>
    /// Defaults to 1111 and not to 0, unlike CuentaTicketsInternos below.
    /// </summary>
    [Description("ID en CRM_AGENTES del agente técnico del canal, autor de los movimientos que no nacen de un agente humano.")]
    public int AgenteIAId { get; set; } = 1111;

    /// <summary>
    /// No initializer, so it starts at 0, the value the description reserves for the company's own
    /// account.
    /// </summary>
    [Description("Cuenta (NUMINT) de los tickets internos que Selrovik crea sin cliente, como las mejoras del sistema. 0 = la cuenta con el nombre de la propia empresa.")]
    public int CuentaTicketsInternos { get; set; }
}

public class ZernioSettings
{
    /// <summary>
    /// Defaults to false, so sending and receiving stay off until the channel is enabled
    /// explicitly.
    /// </summary>
    [Description("Si el canal Zernio está activo. Cuando es false el CRM no envía ni recibe WhatsApp.")]
    public bool Enabled { get; set; }

    [Description("URL base de la API de Zernio. Default https://zernio.com/api.")]
    public string BaseUrl { get; set; } = "https://zernio.com/api";

    [Description("Clave de API de Zernio (sk_...). Viaja como Bearer token. NO se devuelve en endpoints REST por seguridad pero SÍ aparece en el archivo operativo.")]
    [JsonIgnore]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Empty by default, which per its description means the first connected account is picked.
    /// </summary>
    [Description("Id de la cuenta de WhatsApp de Zernio con la que envía el CRM. Vacío = resolver automáticamente la primera cuenta conectada.")]
    public string AccountId { get; set; } = string.Empty;

    [Description("URL pública a la que Zernio entrega los eventos, terminada en /webhooks/zernio. Debe ser alcanzable desde internet: en desarrollo, la URL de ngrok.")]
    public string WebhookUrl { get; set; } = string.Empty;

    /// <summary>
    /// Empty by default, so signatures go unchecked until a secret is set.
    /// </summary>
    [Description("Secreto con el que Zernio firma el webhook (HMAC-SHA256 en X-Zernio-Signature). Vacío = no se valida la firma. NO se devuelve en endpoints REST.")]
    [JsonIgnore]
    public string WebhookSecret { get; set; } = string.Empty;

    /// <summary>
    /// PlantillaInicial and PlantillaIdioma form a pair of template name and language code, just as
    /// PlantillaRecordatorio and PlantillaRecordatorioIdioma do.
    /// </summary>
    [Description("Plantilla aprobada con la que el CRM abre conversación fuera de la ventana de 24 horas. Contra el sandbox el único valor válido es sandbox_start.")]
    public string PlantillaInicial { get; set; } = "sandbox_start";

    [Description("Idioma de la plantilla inicial tal como está aprobado en Meta, por ejemplo en o es_AR.")]
    public string PlantillaIdioma { get; set; } = "en";

    [Description("Plantilla aprobada en Meta (utilidad, un parámetro: el texto del aviso; botones Hecho / En 1 hora) para los avisos de la agenda por WhatsApp fuera de la ventana de 24 horas. Vacía = evento_agenda.")]
    public string PlantillaRecordatorio { get; set; } = "evento_agenda";

    [Description("Idioma de la plantilla de recordatorios tal como está aprobado en Meta, por ejemplo es o es_AR.")]
    public string PlantillaRecordatorioIdioma { get; set; } = "es_AR";

    /// <summary>
    /// Defaults to false, while PlantillaInicial already defaults to the sandbox template, so
    /// switching this on needs no template change.
    /// </summary>
    [Description("Permite operar contra el número de sandbox compartido de Zernio mientras no haya número propio. Sólo para pruebas: escribe a teléfonos activados y tiene tope diario.")]
    public bool UsarSandbox { get; set; }
}
