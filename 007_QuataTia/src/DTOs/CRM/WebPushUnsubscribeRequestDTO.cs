namespace QuataTia.DTOs.CRM;

/// <summary>La suscripción de web push a dar de baja (o a probar), por su endpoint.</summary>
public class WebPushUnsubscribeRequestDTO
{
    public string Endpoint { get; set; } = string.Empty;
}
