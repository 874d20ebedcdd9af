using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>Hub de empresas CRM: listado paginado.</summary>
public interface ICRMEmpresasHubService
{
    /// <summary>Todos los params son opcionales.</summary>
    Task<EmpresasHubResponseDTO> ListarAsync(
        string? nombre = null,
        string? cuit = null,
        int? numint = null,
        int? estado = null,
        bool? test = null,
        bool? inactivos = null,
        int pagina = 1,
        int registros = 50);
}
