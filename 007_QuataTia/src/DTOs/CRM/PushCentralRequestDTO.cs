namespace QuataTia.DTOs.CRM;

/// <summary>
/// Pedido de un servidor a la central para que mande un push de FCM: quién lo pide (su id y su llave
/// ante la central), el token del dispositivo y los datos del mensaje.
/// </summary>
public class PushCentralRequestDTO
{
    public string Id { get; set; } = string.Empty;
    public string Llave { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public Dictionary<string, string> Datos { get; set; } = new();
}
