/*
 * Each validation returns a nullable string. PantallaComprobante chooses which screen
 * ValidarGrabacionAsync checks a voucher code against, and the other two checks take an account.
 */
namespace SabioAPI.Services.Comprobantes;

public enum PantallaComprobante
{
    NoCon,
    VenCom,
    CobPag
}

public interface IComprobantesPantallaGuard
{
    Task<string?> ValidarGrabacionAsync(PantallaComprobante pantalla, string codigoComprobante, CancellationToken ct = default);

    Task<string?> ValidarCuentaHabilitadaAsync(int cuenta, CancellationToken ct = default);

    Task<string?> ValidarPadronArcaAsync(string codigoComprobante, int cuenta, CancellationToken ct = default);
}
