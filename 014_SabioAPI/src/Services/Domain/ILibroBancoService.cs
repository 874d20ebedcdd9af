using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Servicio del Libro de Banco: consulta de movimientos bancarios con saldo acumulado,
/// alta y baja de movimientos y consulta del asiento.
/// </summary>
public interface ILibroBancoService
{
    /// <summary>
    /// Combos de cuentas bancarias del Libro de Banco.
    /// </summary>
    Task<LibroBancoLookupsDTO> ObtenerLookupsAsync();

    /// <summary>
    /// Permisos de la sesión para el Libro de Banco.
    /// </summary>
    Task<LibroBancoPermisosDTO> ObtenerPermisosAsync();

    /// <summary>
    /// Consulta el Libro de Banco con el saldo acumulado.
    /// </summary>
    Task<LibroBancoResponseDTO> ConsultarAsync(LibroBancoFiltrosDTO filtros);

    /// <summary>
    /// Same query as ConsultarAsync, but on the company named by alias instead of the session's
    /// company. Callers working across several companies use this overload with identical filters.
    /// </summary>
    Task<LibroBancoResponseDTO> ConsultarEnEmpresaAsync(string alias, LibroBancoFiltrosDTO filtros);

    /// <summary>
    /// Inserta UN movimiento del Libro de Banco y devuelve su efecto sobre la grilla.
    /// </summary>
    Task<LibroBancoAgregarResponseDTO> AgregarMovimientoAsync(LibroBancoAgregarRequestDTO request);

    /// <summary>
    /// Elimina UN movimiento del Libro de Banco.
    /// </summary>
    Task<QuataTia.DTOs.DTOModels.ResponseModelDTO> EliminarMovimientoAsync(LibroBancoEliminarRequestDTO request);

    /// <summary>
    /// Asiento del movimiento seleccionado con todas sus líneas.
    /// </summary>
    Task<LibroBancoAsientoResponseDTO> ObtenerAsientoAsync(int numeroAsiento);
}
