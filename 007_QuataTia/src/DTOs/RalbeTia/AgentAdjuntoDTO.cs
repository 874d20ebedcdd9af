/*
 * An attachment with FileName, MimeType, Base64Content and SubidaId, where every field may be
 * null.
 */
namespace QuataTia.DTOs.RalbeTia;

public class AgentAdjuntoDTO
{
    public string? Base64Content { get; set; }
    public string? FileName { get; set; }
    public string? MimeType { get; set; }
    public string? SubidaId { get; set; }
}
