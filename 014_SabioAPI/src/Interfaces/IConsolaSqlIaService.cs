/*
 * Declares one cancellable query call that takes a request plus the caller's claims principal.
 */
using QuataTia.DTOs.Consola;
using System.Security.Claims;

namespace SabioAPI.Interfaces
{
    public interface IConsolaSqlIaService
    {
        Task<SqlIaResponseDTO> ConsultarAsync(SqlIaRequestDTO request, ClaimsPrincipal usuario, CancellationToken cancellationToken);
    }
}
