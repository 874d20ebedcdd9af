/*
 * Carries a PublicKey with a Configurado flag; these default to empty and false.
 */
namespace QuataTia.DTOs.CRM;

public class WebPushVapidPublicKeyDTO
{
    public bool Configurado { get; set; }
    public string PublicKey { get; set; } = string.Empty;
}
