/*
 * Response extending ResponseModelDTO; every member except the Activo flag may be null.
 */
namespace QuataTia.DTOs.Mcp;

using QuataTia.DTOs.DTOModels;

public class McpTokenDTO : ResponseModelDTO
{
    public bool Activo { get; set; }
    public DateTime? Creado { get; set; }
    public DateTime? Vence { get; set; }
    public string? Url { get; set; }
    public string? Token { get; set; }
    public string? Comando { get; set; }
}
