namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Los datos de UN canal de CRM (Zernio) ya listos para usar: salen del perfil del canal cifrado
/// en la empresa o, si esta no tiene, de "Settings:SabioIA:WhatsApp:Zernio" del appsettings (sólo
/// para la empresa por defecto).
/// </summary>
public sealed record CanalCrm(
        string Alias,
        string ApiKey,
        string BaseUrl,
        string? CuentaWhatsApp,
        bool UsarSandbox,
        string WebhookSecret,
        string? WebhookUrl,
        string PlantillaInicial,
        string PlantillaIdioma,
        IReadOnlyDictionary<string, string> CuentasRedes,
        bool DesdeAppsettings);
