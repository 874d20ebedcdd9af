/*
 * Outcome of a push action; Success defaults to false and Error to empty, so a fresh instance
 * reads as a failure with no message.
 */
namespace QuataTia.DTOs.CRM;

public class WebPushActionResultDTO
{
    public string Error { get; set; } = string.Empty;
    public bool Success { get; set; }
}
