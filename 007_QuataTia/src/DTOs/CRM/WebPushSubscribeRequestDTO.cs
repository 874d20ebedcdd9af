namespace QuataTia.DTOs.CRM;

public class WebPushSubscribeRequestDTO
{
    public string Endpoint { get; set; } = string.Empty;
    public string Keys { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
}
