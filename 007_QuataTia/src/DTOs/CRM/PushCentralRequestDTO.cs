namespace QuataTia.DTOs.CRM;

/// <summary>
/// El aviso para la app del teléfono que un servidor le pasa a la central, con su identidad
/// (id y llave) y el token FCM del destino.
/// </summary>
public class PushCentralRequestDTO
{
    public string Id { get; set; } = string.Empty;
    public string Llave { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public Dictionary<string, string> Datos { get; set; } = new();
}
