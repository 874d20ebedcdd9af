/*
 * Saves a new non-accounting voucher, or hands an existing one (Numint > 0) to
 * ModificarNoAplicadoAsync, after a chain of checks that each return early with a
 * GrabarNoConResponse carrying an error or a confirmation request. The checks run in a fixed
 * order: request shape, company claim, voucher configuration, dynamic validation, attachments,
 * stock, work order (obra) and credit limit. For a new voucher, the operator's responsibility
 * code, price-policy discounts and composition children are resolved against a per-company
 * database context. These are packed into a GrabacionNoCon object whose GrabarAsync runs under the
 * EF Core execution strategy. The numeric result and that object's error fields decide the
 * response, and a successful save then clears stock caches and resolves printing and work-order
 * excess notices.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using Comunes;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
{
    /// <summary>
    /// When sinAvisosDelFormulario is true, the stock and credit-limit checks are skipped entirely,
    /// and the flag is also forwarded to the work-order control.
    /// </summary>
    public async Task<GrabarNoConResponse> GrabarNoConAsync(
        GrabarNoConRequest request, bool sinAvisosDelFormulario = false)
    {
        // A null request or a blank voucher code is rejected before any claim or database access.
        if (request is null || string.IsNullOrWhiteSpace(request.CodigoComprobante))
        {
            return new GrabarNoConResponse { Error = "Comprobante inválido." };
        }

        // The lowercased Alias claim identifies the company and keys the configuration, the
        // database context and the stock snapshot used below.
        var empresa = _contextAccessor.HttpContext?.User.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
        if (string.IsNullOrEmpty(empresa))
        {
            return new GrabarNoConResponse { Error = "No se pudo identificar la empresa." };
        }

        // The normalized code is written back into the request so helpers that receive the request
        // see the same value, e.g. " rem " becomes "REM".
        var codigoComprobante = request.CodigoComprobante.Trim().ToUpperInvariant();
        request.CodigoComprobante = codigoComprobante;

        var cabReq = request.Cabecera;
        // Lines without an article code are dropped, and every later step uses this filtered list
        // rather than request.Lineas; a null Lineas yields an empty list, which fails the check
        // below.
        var lineasReq = request.Lineas?.Where(l => !string.IsNullOrWhiteSpace(l.Codart)).ToList() ?? [];

        // An account number of zero or less means none was chosen.
        if (cabReq.Ctacte <= 0)
        {
            return new GrabarNoConResponse
            {
                Error = "Seleccioná una cuenta para el comprobante.",
                ErroresCampos =
                [
                    new GrabarNoConErrorCampoDTO
                    {
                        // The error is tied to the "cuenta" field on the "principal" tab so the
                        // form can highlight it.
                        Campo = "cuenta",
                        Mensaje = "Seleccioná una cuenta para el comprobante.",
                        Tab = "principal"
                    }
                ]
            };
        }

        if (lineasReq.Count == 0)
        {
            return new GrabarNoConResponse
            {
                Error = "Agregá al menos un artículo al comprobante.",
                ErroresCampos =
                [
                    new GrabarNoConErrorCampoDTO
                    {
                        Campo = "lineas",
                        Mensaje = "Agregá al menos un artículo al comprobante.",
                        Tab = "lineas"
                    }
                ]
            };
        }

        ComprobanteNoContableConfigDTO config;
        try
        {
            // Only InvalidOperationException is turned into a response error; any other exception
            // propagates to the caller.
            config = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(
                empresa, codigoComprobante);
        }
        catch (InvalidOperationException ex)
        {
            return new GrabarNoConResponse { Error = ex.Message };
        }

        // Every validation message is returned, and the first one also becomes the summary Error.
        var (erroresValidacion, erroresCamposValidacion) = await ValidarPreGrabacionDinamicaAsync(
            request, config, empresa, null, lineasReq);
        if (erroresValidacion.Count > 0)
        {
            return new GrabarNoConResponse
            {
                ErroresValidacion = erroresValidacion,
                ErroresCampos = erroresCamposValidacion,
                Error = erroresValidacion[0]
            };
        }

        // Each attachment is decoded only to prove it is readable and the result is discarded; the
        // first failure is logged and aborts the save.
        if (request.Imagenes != null)
            foreach (var img in request.Imagenes)
                try { DecodificarBase64Adjunto(img.Base64); }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "Imagen adjunta inválida en NoCon {Codigo}", codigoComprobante);
                    return new GrabarNoConResponse { Error = "Imagen adjunta inválida o ilegible." };
                }

        var clavesAut = request.ClavesAutorizacion;
        var avisosOk = request.AvisosConfirmados;
        // The header deposit counts only when the configuration shows deposits; otherwise stock is
        // checked against deposit 0.
        short deposUsado = config.MuestraDepositos ? cabReq.Deposi : (short)0;

        // Alertas de stock: se controlan al grabar, salvo que se pida omitir los avisos.
        ConfirmacionRequeridaDTO? avisoStock = sinAvisosDelFormulario ? null :
            await _avisosPreviosGrabacionService.ControlarStockAsync(
                empresa, codigoComprobante, config,
                lineasReq.Select(l => new RenglonControlStock(l.Codart, l.Descri, l.Cantid, l.Ctrcom)).ToList(),
                deposUsado, cabReq.Numint, clavesAut, avisosOk);
        // A non-null result means the user must confirm or supply a key; Error prefers ErrorClave
        // and falls back to Mensaje.
        if (avisoStock != null)
        {
            return new GrabarNoConResponse
            {
                Confirmacion = avisoStock,
                Error = avisoStock.ErrorClave ?? avisoStock.Mensaje
            };
        }

        var controlObra = await _obrasNoConService.ControlarAlGrabarAsync(
            empresa, config, request, lineasReq, sinAvisosDelFormulario);
        // A hard Error takes precedence over a confirmation and is the only case marked on the
        // "obra" field; controlObra.Exceso is kept for use after saving.
        if (controlObra.Confirmacion != null || controlObra.Error != null)
        {
            var respuestaObra = new GrabarNoConResponse
            {
                Confirmacion = controlObra.Confirmacion,
                Error = controlObra.Error ?? controlObra.Confirmacion!.ErrorClave ??
                        controlObra.Confirmacion.Mensaje
            };
            if (controlObra.Error != null)
            {
                respuestaObra.ErroresCampos =
                [
                    new GrabarNoConErrorCampoDTO
                    {
                        Campo = "obra",
                        Mensaje = controlObra.Error,
                        Tab = "principal"
                    }
                ];
            }

            return respuestaObra;
        }

        // Total para el límite de crédito, en moneda base si hay cotización.
        decimal totalCreditoBase = cabReq.Moneda > 1 && cabReq.Tasa > 0
            ? cabReq.Total * cabReq.Tasa
            : cabReq.Total;
        // The credit total is Total times Tasa when the currency code is above 1 and Tasa is
        // positive, e.g. Moneda 2, Tasa 350, Total 10 gives 3500. Otherwise Total is used as is.
        // Skipping the check yields a tuple of three nulls, so none of the branches below fire.
        var avisoCredito = sinAvisosDelFormulario ? new(null, null, null) : await _avisosPreviosGrabacionService.ControlarLimiteCreditoAsync(
            empresa, config, cabReq.Ctacte, totalCreditoBase, cabReq.Numint,
            clavesAut, avisosOk);
        if (avisoCredito.Error != null)
        {
            return new GrabarNoConResponse { Error = avisoCredito.Error };
        }

        if (avisoCredito.Confirmacion != null)
        {
            return new GrabarNoConResponse
            {
                Confirmacion = avisoCredito.Confirmacion,
                Error = avisoCredito.Confirmacion.ErrorClave ??
                        avisoCredito.Confirmacion.Mensaje
            };
        }

        // The forced state overwrites the header, so both the modification and the new-voucher
        // path save it.
        if (avisoCredito.EstadoForzado != null)
        {
            // El control de crédito puede forzar el estado.
            cabReq.Estado = avisoCredito.EstadoForzado.Value;
        }

        // Numint > 0 → modificación.
        if (cabReq.Numint > 0)
        {
            // Modifications leave here, so the operator lookup and GrabacionNoCon below apply only
            // to new vouchers.
            return await ModificarNoAplicadoAsync(
                request, codigoComprobante, config, empresa,
                new GrabarNoConResponse(), lineasReq, avisoCredito.EstadoForzado);
        }

        int userId = 0;
        // A missing or non-numeric UserId leaves 0.
        int.TryParse(_contextAccessor.HttpContext!.User.Claims
            .FirstOrDefault(c => c.Type == "UserId")?.Value, out userId);

        // Rol del operador: 0=Usuario, 1=Cuenta, 2=Vendedor; el 3 también se busca en cuentas.
        int tipoUsuario = 0;
        // A missing TipoUsuario claim leaves 0, which takes the plain-user branch below.
        int.TryParse(_contextAccessor.HttpContext?.User.Claims
            .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value, out tipoUsuario);

        // One context per company, disposed when the method returns; it is shared with the
        // helpers, GrabacionNoCon and the print lookup.
        using var db = _sabioDbContextFactory.CreateDbContext(empresa);

        var parametrosPol = await _sistemaConfigService.GetParametrosAsync(empresa);
        // Discounts from the price policy apply only when the parameters enable it, the voucher
        // type is not 2 and an account is set. When the policy is off, an empty case-insensitive
        // dictionary stands in.
        bool poliPreciActiva = PoliticaPreciosDtosHelper.EstaActiva(parametrosPol)
                               && config.Tipo != 2
                               && cabReq.Ctacte > 0;
        Dictionary<string, List<int>> idsDtosPorArt = poliPreciActiva
            ? await PoliticaPreciosDtosHelper.ResolverIdsPorArticuloAsync(
                db, _preciosService, cabReq.Ctacte,
                lineasReq.Select(l => (l.Codart.Trim(), l.Cantid)).ToList())
            : new(StringComparer.OrdinalIgnoreCase);

        // Hijos de composición de cada línea.
        var (hijosPorLinea, errHijos) = await ComposicionComprobantesHelper
            .PrepararPorLineaAsync(db, config.SolapaHijos, lineasReq,
                l => l.Codart, l => l.Hijos);
        // A composition error stops the save and is marked on the lines tab.
        if (errHijos != null)
        {
            return new GrabarNoConResponse
            {
                Error = errHijos,
                ErroresCampos =
                [
                    new GrabarNoConErrorCampoDTO
                    {
                        Campo = "lineas",
                        Mensaje = errHijos,
                        Tab = "lineas"
                    }
                ]
            };
        }

        // RESPON según el rol.
        short respon = 0;
        // Plain users use their own id as the code; account and role-3 operators take Permiso from
        // Cuentas by Numint, sellers from Vendedores by Numero. No matching row gives 0, and any
        // other role keeps 0.
        if (tipoUsuario == 0)
        {
            respon = (short)userId;
        }
        else if (tipoUsuario == 1)
        {
            respon = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == userId).Select(c => c.Permiso)
                .FirstOrDefaultAsync();
        }
        else if (tipoUsuario == 2)
        {
            respon = await db.Vendedores.AsNoTracking()
                .Where(v => v.Numero == (short)userId).Select(v => v.Permiso)
                .FirstOrDefaultAsync();
        }
        else if (tipoUsuario == 3)
        {
            respon = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == userId).Select(c => c.Permiso)
                .FirstOrDefaultAsync();
        }

        // Everything the save needs travels in this object, so GrabarAsync can be rerun by the
        // strategy without rebuilding inputs.
        var grabacion = new GrabacionNoCon
        {
            servicio = this, db = db, config = config, cabReq = cabReq, lineasReq = lineasReq, request = request,
            codigoComprobante = codigoComprobante, respon = respon, poliPreciActiva = poliPreciActiva,
            idsDtosPorArt = idsDtosPorArt, hijosPorLinea = hijosPorLinea,
        };

        // La grabación corre dentro de la estrategia de ejecución, así un corte se reintenta.
        var strategy = db.Database.CreateExecutionStrategy();
        // The execution strategy may run grabacion.GrabarAsync more than once. It reports failure
        // only through these fields and a non-positive number, so every field is reset before the
        // first attempt and read only after the strategy returns.
        int numint = await strategy.ExecuteAsync(grabacion.GrabarAsync);

        // A non-positive number means failure. The error fields are checked in order: balance
        // rule, numbering, interrupted commit, then the generic save error.
        if (numint <= 0)
        {
            if (grabacion.errorSaldoRegla != null)
                return new GrabarNoConResponse
                {
                    Error = grabacion.errorSaldoRegla,
                    ErroresCampos =
                    [new GrabarNoConErrorCampoDTO { Campo = "lineas", Mensaje = grabacion.errorSaldoRegla, Tab = "lineas" }]
                };
            // Numbering problems are marked on the talonario field of the "general" tab.
            if (grabacion.errorNumeracion != null)
                return new GrabarNoConResponse
                {
                    Error = grabacion.errorNumeracion,
                    ErroresCampos =
                    [
                        new GrabarNoConErrorCampoDTO
                        {
                            Campo = "talonario",
                            Mensaje = grabacion.errorNumeracion,
                            Tab = "general"
                        }
                    ]
                };

            // Corta durante la confirmación (commit): puede haber grabado. No insistir a ciegas.
            if (grabacion.confirmando)
                return new GrabarNoConResponse
                {
                    ResultadoIncierto = true,
                    Error = "Se cortó la conexión al confirmar la grabación y no se sabe si quedó grabado. Fijate en la consulta antes de volver a grabar."
                };

            // Falls back to a generic message when GrabarAsync set no specific error.
            return new GrabarNoConResponse
            {
                Error = grabacion.errorGrabacion ??
                        "No se pudo grabar el comprobante. Revisá cuenta, artículos y cabecera y volvé a intentar."
            };
        }

        // The voucher is already committed here, so cache failures are only logged and the success
        // response is still returned.
        try
        {
            // Invalida el caché de stock de los artículos grabados.
            var depForKey = grabacion.depositoMovido > 0 ? grabacion.depositoMovido.ToString() : "0";
            var prefijo = CachePorBase.Prefijo(db);
            foreach (var l in lineasReq)
            {
                // The physical-stock key uses the deposit actually moved, or "0" when none was,
                // while the committed-stock key always uses deposit 0; each article's snapshot is
                // also marked stale.
                await _cacheService.RemoveAsync(StockService.ClaveFisico(
                    prefijo, l.Codart, depForKey));
                await _cacheService.RemoveAsync(StockReglasService.ClaveComprometido(
                    prefijo, l.Codart, 0));
                _stockDisponibleSnapshotService.MarcarArticuloDesactualizado(
                    empresa, l.Codart);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex,
                "NoCon: comprobante {Numint} grabado, pero no se pudo refrescar el caché de stock.",
                numint);
        }

        // Print settings come from the talonario actually used. With no result there is no
        // printing, no question and 0 repetitions.
        var resultado = new GrabarNoConResponse { Success = true, Numint = numint };
        // Impresión tras grabar.
        var imp = await ImpresionTrasGrabarHelper.ResolverAsync(
            db, codigoComprobante, grabacion.talonarioUsado);
        resultado.SeImprime = imp?.Imprime;
        resultado.PreguntaSiImprime = imp?.Preguntar ?? false;
        resultado.ReporteAdicionalTalonario = imp?.Repeticiones ?? 0;

        // The excess notice for the work order is produced only after a successful save and needs
        // the new Numint.
        if (controlObra.Exceso != null)
        {
            resultado.AvisoExcesoObra = await _obrasNoConService.AvisarExcesoAsync(
                empresa, config, numint, controlObra.Exceso);
        }

        return resultado;
    }
}
