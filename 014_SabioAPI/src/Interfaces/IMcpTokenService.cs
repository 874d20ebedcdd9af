using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.Mcp;

namespace SabioAPI.Interfaces
{
    /// <summary>
    /// Gestión del token simple (bearer estático) del MCP de Maestros: el admin lo ve, lo genera
    /// y lo revoca, y el servidor MCP lo valida.
    /// </summary>
    public interface IMcpTokenService
    {
        /// <summary>
        /// All three admin calls take urlApi and return the same McpTokenDTO shape.
        /// </summary>
        Task<McpTokenDTO> EstadoAsync(string urlApi);
        Task<McpTokenDTO> GenerarAsync(string urlApi);
        Task<McpTokenDTO> RevocarAsync(string urlApi);
        /// <summary>Valida un bearer crudo: si es válido devuelve el usuario; si no, null.</summary>
        Task<SabioAPI.Services.Mcp.McpUsuario?> ValidarAsync(string token, CancellationToken ct);
    }
}
