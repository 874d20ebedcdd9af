/*
 * Subscription request with the Endpoint, the UserAgent and optional Keys, which stay null when
 * absent.
 */
namespace QuataTia.DTOs.CRM;

public class WebPushSubscribeRequestDTO
{
    public string Endpoint { get; set; } = string.Empty;
    public WebPushKeysDTO? Keys { get; set; }
    public string UserAgent { get; set; } = string.Empty;
}
