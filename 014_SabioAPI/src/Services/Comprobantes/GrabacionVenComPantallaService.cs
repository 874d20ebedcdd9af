/*
 * Handles a sales voucher save from the VenCom screen as a chain of checks, and each check returns
 * a 400 response when it fails. The checks run in order: the screen rules for the voucher code,
 * the account, the ARCA registry, the lines, and then the warnings that need user confirmation. A
 * check-only request goes straight to the voucher service. A real save runs inside the idempotency
 * service together with the counter-voucher step, so a retried request with the same key returns
 * the first result.
 */
using SabioAPI.Services.Domain;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using Comunes;
using Microsoft.AspNetCore.Http;
namespace SabioAPI.Services.Comprobantes;

public sealed class GrabacionVenComPantallaService : ServiceErrorBase, IGrabacionVenComPantallaService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IComprobantesContablesService _service;
    private readonly IComprobantesPantallaGuard _guard;
    private readonly IGrabacionIdempotenteService _idempotencia;
    private readonly IAvisosPreviosGrabacionService _avisos;
    private readonly IContraComprobanteService _contraComprobante;

    public GrabacionVenComPantallaService(
        IHttpContextAccessor httpContextAccessor,
        IComprobantesContablesService service,
        IComprobantesPantallaGuard guard,
        IGrabacionIdempotenteService idempotencia,
        IAvisosPreviosGrabacionService avisos,
        IContraComprobanteService contraComprobante)
    {
        _httpContextAccessor = httpContextAccessor;
        _service = service;
        _guard = guard;
        _idempotencia = idempotencia;
        _avisos = avisos;
        _contraComprobante = contraComprobante;
    }

    /// <inheritdoc />
    public async Task<GrabarVenComResponse> GrabarAsync(GrabarVenComRequest request)
    {
        var motivoPantalla = await _guard.ValidarGrabacionAsync(PantallaComprobante.VenCom, request?.CodigoComprobante);
        if (motivoPantalla is not null)
        {
            return new GrabarVenComResponse { Success = false, Error = new() { Detail = motivoPantalla, StatusCode = StatusCodes.Status400BadRequest } };
        }

        // A missing header passes account 0 to the guard.
        var motivoDesde = await _guard.ValidarCuentaHabilitadaAsync(request.Cabecera?.Cuenta ?? 0);
        if (motivoDesde is not null)
        {
            var r = new GrabarVenComResponse { Success = false, Error = new() { Detail = motivoDesde, StatusCode = StatusCodes.Status400BadRequest } };
            // ErroresCampos names the field and the tab so the client can point at the failing
            // input. The screen-level check above adds no field error.
            r.ErroresCampos.Add(new() { Campo = "cuenta", Mensaje = motivoDesde, Tab = "general" });
            return r;
        }

        var motivoArca = await _guard.ValidarPadronArcaAsync(request.CodigoComprobante, request.Cabecera?.Cuenta ?? 0);
        if (motivoArca is not null)
        {
            var r = new GrabarVenComResponse { Success = false, Error = new() { Detail = motivoArca, StatusCode = StatusCodes.Status400BadRequest } };
            r.ErroresCampos.Add(new() { Campo = "cuenta", Mensaje = motivoArca, Tab = "general" });
            return r;
        }

        var motivoLinea = await _service.ValidarLineasPantallaVenComAsync(request);
        if (motivoLinea is not null)
        {
            var r = new GrabarVenComResponse { Success = false, Error = new() { Detail = motivoLinea, StatusCode = StatusCodes.Status400BadRequest } };
            r.ErroresCampos.Add(new() { Campo = "lineas", Mensaje = motivoLinea, Tab = "lineas" });
            return r;
        }

        var usuarioAvisos = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext) ?? string.Empty;
        // The total is passed as a delegate, so the warnings service computes it only if it calls
        // it.
        var confirmacion = await _avisos.ControlarVentaAsync(usuarioAvisos, request, () => _service.CalcularTotalVentaAsync(request));
        // A non-null confirmation asks the user to confirm, and the response carries it. Detail
        // uses ErrorClave and falls back to Mensaje.
        if (confirmacion is not null)
        {
            return new GrabarVenComResponse
            {
                Success = false,
                Confirmacion = confirmacion,
                Error = new() { Detail = confirmacion.ErrorClave ?? confirmacion.Mensaje, StatusCode = StatusCodes.Status400BadRequest }
            };
        }

        // SoloControlar calls the voucher service outside the idempotency wrapper, so this path is
        // neither deduplicated nor cached.
        if (request.SoloControlar)
        {
            return await _service.GrabarComprobanteVentaAsync(request);
        }

        // Red de seguridad: grabado + contra comprobante dentro de la misma grabación
        // idempotente, para que un reintento no duplique la cascada contable.
        var resultado = await _idempotencia.EjecutarAsync(request.IdempotencyKey, async () =>
        {
            var grabado = await _service.GrabarComprobanteVentaAsync(request);
            // The counter-voucher step needs the new entry number, so it runs only after a
            // successful save that returned a number above zero.
            if (grabado.Success && grabado.NumeroAsiento > 0)
            {
                grabado.ContraComprobante = await _contraComprobante.ProcesarTrasVenComAsync(request.CodigoComprobante, grabado.NumeroAsiento);
            }

            // The response is returned with ContraComprobante attached, so when Success is true
            // the cached response that a retry receives includes it too.
            return grabado;
        }, r => r.Success, () => new GrabarVenComResponse
        {
            Success = false,
            Error = new()
            {
                Detail = "Este comprobante ya se está grabando. Esperá unos segundos y fijate en la consulta antes de volver a intentar.",
                StatusCode = StatusCodes.Status409Conflict
            }
        });

        // resultado is one of three things: this call's save, the cached response of an earlier
        // successful save, or the 409 built when the same key is already being saved.
        return resultado;
    }
}
