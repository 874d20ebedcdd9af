/*
 * Aggregate test result with the Suscripciones count, whether this device is registered, the
 * Destinos list (empty by default), an error text and a Success flag.
 */
namespace QuataTia.DTOs.CRM;

public class WebPushTestResultDTO
{
    public List<WebPushTestDestinoDTO> Destinos { get; set; } = new();
    public string Error { get; set; } = string.Empty;
    public bool EsteDispositivoRegistrado { get; set; }
    public bool Success { get; set; }
    public int Suscripciones { get; set; }
}
