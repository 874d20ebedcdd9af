using QuataTia.DTOs.Brarilin;

namespace SabioAPI.Interfaces;

/// <summary>
/// Contract for the hyperlink queries; only GetSelectSql takes a client filter.
/// </summary>
public interface IBrarilinService
{
    /// <summary>
    /// Obtiene los hipervínculos disponibles para un cliente.
    /// </summary>
    /// <param name="idcliente">ID del cliente</param>
    /// <returns>Lista de hipervínculos disponibles para el cliente</returns>
    Task<ObtenerSelectSqlResponseDTO> GetSelectSql(int idcliente);

    /// <summary>
    /// Takes no parameters, so the result does not depend on any client.
    /// </summary>
    Task<ObtenerSelectSql1ResponseDTO> GetSelectSql1();

    Task<ObtenerSelectSql2ResponseDTO> GetSelectSql2();

    Task<ObtenerSelectSql3ResponseDTO> GetSelectSql3();
}
