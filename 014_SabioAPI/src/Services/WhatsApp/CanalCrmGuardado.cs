namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// El perfil del canal de CRM tal como se guarda (cifrado) en los parámetros de cada
/// configuración de empresa — el mismo sitio donde vive la configuración del canal.
/// </summary>
public sealed class CanalCrmGuardado
{
    /// <summary>Si el canal está habilitado. Si está deshabilitado el CRM no se usa para esta empresa.</summary>
    public bool Habilitado { get; set; }

    public string? ApiKey { get; set; }

    public string? BaseUrl { get; set; }

    /// <summary>La cuenta de WhatsApp conectada a Zernio.</summary>
    public string? CuentaWhatsApp { get; set; }

    public bool UsarSandbox { get; set; }

    /// <summary>Firma HMAC de los webhooks de Zernio. Si se deja vacío se genera sola.</summary>
    public string? WebhookSecret { get; set; }

    /// <summary>URL pública que Zernio tiene que usar para esta empresa. Si se deja vacía se arma sola.</summary>
    public string? WebhookUrl { get; set; }

    public string? PlantillaInicial { get; set; }

    public string? PlantillaIdioma { get; set; }

    /// <summary>Red (instagram, facebook, telegram, twitter, linkedin…) → id de su cuenta en Zernio.</summary>
    public Dictionary<string, string> CuentasRedes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
