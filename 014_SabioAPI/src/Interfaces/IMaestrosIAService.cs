using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

// El agente IA operador de Maestros.
// Cinco verbos de LECTURA multi-alias (catálogo, radiografía y búsqueda de cuentas;
// radiografía y listado de vendedores) y los cinco proponer_* del mecanismo propone →
// previsualiza → aplica.
public interface IMaestrosIAService
{
    /// <summary>
    /// Every read verb takes operadorSupervisor last, defaulting to false, after the cancellation
    /// token.
    /// </summary>
    Task<CuentaCatalogoDTO> CatalogoCuentasAsync(string alias, CancellationToken ct = default, bool operadorSupervisor = false);
    /// <summary>Los combos del maestro de cuentas (tipos con su recuento, vendedores, regímenes...) que leen las tools.</summary>
    Task<CuentaCatalogoDTO> ObtenerAsync(string? alias, bool operadorSupervisor = false, CancellationToken ct = default);
    /// <summary>
    /// pista, numInt and deudor are all optional filters. The tuple also returns the selector used
    /// and a list of warnings.
    /// </summary>
    Task<(CuentaRadiografiaDTO c, string selector, List<string> avisos)> RadiografiaCuentaAsync(string alias, string? pista, int? numInt = null, bool? deudor = null, CancellationToken ct = default, bool operadorSupervisor = false);
    /// <summary>
    /// tope caps how many cuentas come back. soloConPortal limits the search to cuentas with portal
    /// access.
    /// </summary>
    Task<(List<CuentaRadiografiaDTO> Cuentas, string Error)> BuscarCuentasAsync(string alias, string? pista, short? tipo, bool soloConPortal, int tope, CancellationToken ct = default, bool operadorSupervisor = false);
    Task<(VendedorRadiografiaDTO Vendedor, string Error, List<string> Parecidos)> RadiografiaVendedorAsync(string alias, string pista, CancellationToken ct = default, bool operadorSupervisor = false);
    Task<(List<VendedorRadiografiaDTO> Vendedores, string Error)> ListarVendedoresAsync(string alias, CancellationToken ct = default, bool operadorSupervisor = false);

    /// <summary>
    /// Propone UNA cuenta. El borrador se guarda por usuario+alias; el grabar real ocurre
    /// recién en <see cref="AplicarAsync"/>.
    /// </summary>
    Task<string> ProponerCuentaAsync(string alias, MaestroWriteSesion sesion, CuentaGrabarRequestDTO dto, CancellationToken ct = default);
    /// <summary>
    /// Receives both the source file name and its parsed rows. Like the other proponer_* calls, it
    /// only stages a draft.
    /// </summary>
    Task<string> ProponerLoteCuentasAsync(string alias, MaestroWriteSesion sesion, string archivo, List<CuentaGrabarRequestDTO> filas, CancellationToken ct = default);
    Task<string> ProponerAccesoCuentaAsync(string alias, MaestroWriteSesion sesion, AccesoPortalRequestDTO dto, CancellationToken ct = default);
    Task<string> ProponerVendedorAsync(string alias, MaestroWriteSesion sesion, VendedorGrabarRequestDTO dto, CancellationToken ct = default);
    Task<string> ProponerAccesoVendedorAsync(string alias, MaestroWriteSesion sesion, AccesoPortalRequestDTO dto, CancellationToken ct = default);

    /// <summary>
    /// Draft members are keyed by alias plus sesion, so the same user gets a separate draft per
    /// alias.
    /// </summary>
    string VerBorrador(string alias, MaestroWriteSesion sesion);
    string SacarDelBorrador(string alias, MaestroWriteSesion sesion, IEnumerable<string> pistas);
    string LimpiarBorrador(string alias, MaestroWriteSesion sesion);
    /// <summary>
    /// exigirTurnoAnterior is required and has no default, so every caller must decide it
    /// explicitly.
    /// </summary>
    Task<MaestroAplicarResultadoDTO> AplicarAsync(string alias, MaestroWriteSesion sesion, bool exigirTurnoAnterior, CancellationToken ct = default);

    /// <summary>
    /// Preview de un draft del Playground sin aplicar nada.
    /// </summary>
    QuataTia.DTOs.RalbeTia.MaestroPreviaPropuestaDTO? ObtenerDraft(string aliasClaims, string usuario, string id);

    /// <summary>
    /// El último draft pendiente.
    /// </summary>
    QuataTia.DTOs.RalbeTia.MaestroPreviaPropuestaDTO? UltimoDraft(string aliasClaims, string usuario);

    /// <summary>
    /// Aplica un draft del Playground.
    /// </summary>
    Task<MaestroAplicarResultadoDTO> AplicarDraftAsync(string aliasClaims, string usuario, string id, CancellationToken ct = default);

    /// <summary>
    /// Retoma un draft del Playground.
    /// </summary>
    string RetomarDraft(string aliasClaims, string usuario, string id);
}
