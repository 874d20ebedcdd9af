namespace QuataTia.DTOs.CRM;

/// <summary>
/// Las claves de una suscripción de navegador (las que cifran el aviso); las de la app no traen.
/// </summary>
public class WebPushKeysDTO
{
    public string? P256dh { get; set; }
    public string? Auth { get; set; }
}
