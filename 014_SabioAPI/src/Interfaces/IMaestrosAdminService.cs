using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

// Servicios del lado admin del maestro de cuentas y el maestro de vendedores.
public interface IMaestrosAdminService
{
    /// <summary>
    /// Grabar una cuenta del maestro. Devuelve el JSON resultante y el código grabado.
    /// </summary>
    Task<(string? errorMensaje, int numIntGenerado)> GrabarCuentaAsync(string alias, CuentaGrabarRequestDTO dto, CancellationToken ct = default);

    /// <summary>
    /// Carga masiva de cuentas. <paramref name="estado"/> recibe el avance;
    /// <paramref name="avance"/>, las filas procesadas. Devuelve el resultado junto con las
    /// filas que se grabaron.
    /// </summary>
    Task<(LoteResultado resultado, List<CuentaGrabarRequestDTO> agregadas)> GrabarLoteCuentasAsync(
        string alias, IReadOnlyList<CuentaGrabarRequestDTO> filas, LoteEstado estado,
        Action<int>? avance = null, CancellationToken ct = default);

    /// <summary>
    /// Dar / retomar / quitar el acceso al portal de una cuenta.
    /// </summary>
    Task<string> AccesoCuentaAsync(string alias, AccesoPortalRequestDTO dto, CancellationToken ct = default);

    /// <summary>
    /// Grabar un vendedor. Devuelve el JSON resultante y el vendedor grabado.
    /// </summary>
    Task<(string? errorMensaje, short numeroGenerado)> GrabarVendedorAsync(string alias, VendedorGrabarRequestDTO dto, CancellationToken ct = default);

    /// <summary>
    /// Dar / retomar / quitar el acceso al portal de un vendedor.
    /// </summary>
    Task<string> AccesoVendedorAsync(string alias, AccesoPortalRequestDTO dto, CancellationToken ct = default);
}
