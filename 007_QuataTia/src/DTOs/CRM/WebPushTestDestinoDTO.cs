/*
 * Per-destination test outcome showing whether it was delivered and whether it is this device,
 * plus the push service, user agent and a detail text.
 */
namespace QuataTia.DTOs.CRM;

public class WebPushTestDestinoDTO
{
    public string Detalle { get; set; } = string.Empty;
    public bool Entregado { get; set; }
    public bool EsEsteDispositivo { get; set; }
    public string PushService { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
}
