/*
 * Saves one non-accounting document (comprobante no contable): it resolves its configuration,
 * validates the original document and the credit limit, builds the header, lines, deposits and
 * composition on one SabioDbContext, sends an invoice DTO to the Paraguay save service and commits
 * locally only after that call succeeds. Every failure is reported through AddError, and the same
 * response object is returned with whatever fields were set by then. The guardadoConfirmado flag
 * divides the work into a part before the commit and a part after it, so the catch block can tell
 * the caller whether Sabio's database was changed. Steps after the commit (KUDE, predefined data
 * reload, FacturaParagSave, formatting) can still fail, but they cannot undo the save.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio encargado de la lógica de negocio para comprobantes no contables
    /// Incluye validaciones, consultas y operaciones de base de datos
    /// </summary>
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        // =============================================
        // MÉTODO PRINCIPAL DE GRABADO
        // =============================================

        /// <summary>
        /// Graba un nuevo comprobante no contable en la base de datos
        /// Incluye cabecera, líneas y actualización de estado de cliente
        /// </summary>
        /// <param name="request">Datos del comprobante a grabar</param>
        /// <returns>Respuesta con el ID del comprobante creado o errores</returns>
        public async Task<GrabarNoConResponse> GrabarComprobanteNoConAsync(GrabarNoConRequest request)
        {
            // Created first so that every early return hands back the same object, with NroInterno
            // and NroComprobante left unset and only the recorded errors explaining the outcome.
            var response = new GrabarNoConResponse();

            // The emitter alias picks the configuration, the movement model and the primary key.
            // It comes from Timbrado.Emisor, then from Empresa, and falls back to an empty string
            // when both are null.
            var alias = request.Timbrado?.Emisor ?? request.Empresa ?? "";
            var codigoComprobante = request.Comprobante.CodComprobante;
            // The static override is checked first. The configuration service is queried only when
            // the override returns null for this alias and code.
            var config = ComprobanteNoContableConfigOverride.GetConfigOverride(alias, codigoComprobante)
                         ?? await CustomConfigurationService.GetComprobanteNoContableConfiguration(alias, codigoComprobante);

            if (config == null)
            {
                AddError($"No se encontró configuración para {codigoComprobante}");
                return response;
            }

            // Validar comprobante original y sujeto si es necesario
            if (ComprobantesNoContablesHelper.RequiereValidacionComprobanteOriginal(codigoComprobante))
            {
                // Codes that need an original document stop here if none was sent, before any
                // lookup is made.
                if (request.Comprobante.ComprobanteOriginal == null)
                {
                    AddError($"El comprobante {codigoComprobante} requiere comprobante original antes de grabar");
                    return response;
                }
                // Any error found here is recorded and ends the save after the lookup of subjects
                // on the original document below.
                await ValidarComprobanteOriginalAsync(config, request.Comprobante.ComprobanteOriginal);

                // Validar que todos los sujetos del comprobante original sean válidos
                var sujetosOriginales = await ObtenerTodosLosSujetosDeComprobanteAsync(request.Comprobante.ComprobanteOriginal);
                // An original with no subjects is reported ahead of any errors from
                // ValidarComprobanteOriginalAsync. Either case ends the save before the database
                // context is opened.
                if (sujetosOriginales.Count == 0)
                {
                    AddError($"No se encontraron sujetos en el comprobante original: {request.Comprobante.ComprobanteOriginal}");
                    return response;
                }
                if (_erroresValidacion.Count > 0)
                {
                    return response;
                }
            }

            // Three outcomes are possible. A null state with recorded errors stops the save. A
            // null state with no errors continues, and the state later defaults to 0 in
            // PrepararMovnoconModel and is passed as null to ActualizarEstadoCliente. A non-null
            // state continues even if errors were recorded.
            var estadoPorLimiteCredito = await ValidarLimiteCreditoAsync(request);
            if (estadoPorLimiteCredito == null && _erroresValidacion.Count > 0)
            {
                return response;
            }

            // A null line list becomes empty here. This copy is used only for the currency and
            // quotation lookup, and line processing gets its own fallback.
            var lineasReq = request.Comprobante.Lineas ?? new List<GrabarNoConLineaDTO>();
            var guardadoConfirmado = false;

            // Everything from here down shares one context. The flag below stays false until the
            // local SaveChanges succeeds and is read only by the catch block.
            try
            {
                // One context per call. It is disposed on every return path, including the early
                // returns inside this try.
                using var dbContext = new SabioDbContext.SabioDbContext();
                // The movement model is looked up by the configured TipoComprobante and the alias.
                // Without it the line processing below has nothing to work from.
                var modelo = await MovimientosNoContablesRepository.ObtenerMovnocontablesPorCodigoAsync(dbContext, config.TipoComprobante, alias);
                if (modelo == null)
                {
                    AddError($"No se encontró configuración para el tipo de comprobante: {config.TipoComprobante}");
                    return response;
                }

                // A dictionary of preloaded parameter types keyed by name. It is passed to line
                // processing, deposits, model preparation and formatting, and it is read directly
                // for TIMBRADO_SUCURSAL further down.
                var tiposRequeridos = await ComprobantesNoContablesHelper.PreCargarTiposParametrosAsync(dbContext, config);

                // The key is generated before any line is processed because children, deposits,
                // composition, additional data and credit-limit updates are all tied to it.
                var pkMovnocon = await GenerarClavePrimariaAsync(alias);

                // Obtener información de cotización (Moneda, Cambio, Asiento) ANTES de procesar líneas
                var monedaCotizacionInfo = await ComprobantesNoContablesHelper.ObtenerMonedaCotizacionInformacionAsync(dbContext, lineasReq);

                // Procesar líneas (Padres e Hijos) - Cálculo de montos de líneas
                // Usamos ?? new List<GrabarNoConLineaDTO>() como fallback si es nulo
                var resultadoProcesamiento = await ProcesarLineasYCrearHijosAsync(dbContext, request.Comprobante.Lineas ?? new List<GrabarNoConLineaDTO>(), config, tiposRequeridos, pkMovnocon, request.ClientesDestinatarios, request.Fecha, request.Accion, alias, request.Moneda, modelo);

                // Nothing after this point has run yet, so returning here leaves only what line
                // processing itself recorded.
                if (resultadoProcesamiento == null)
                {
                    // Hubo un error y se reportó en _erroresValidacion
                    return response;
                }

                // Passed to the deposit step below and not read again in this method.
                var depositosCreados = new List<int>();

                // Siempre ejecutar el procesamiento de depósitos (para eliminar los que ya no corresponden)
                await ProcesarYGuardarDepositosAsync(dbContext, pkMovnocon, request.Comprobante, config, alias, resultadoProcesamiento.PedidoCompra, resultadoProcesamiento.IdRetencion, resultadoProcesamiento.IdListaPrecio, request.System, request.Cuotas, resultadoProcesamiento.Subtotal5, resultadoProcesamiento.Subtotal10, resultadoProcesamiento.TotalIva5, resultadoProcesamiento.TotalIva10, resultadoProcesamiento.TotalReteStaSpo, resultadoProcesamiento.TotalReteSyrilix, resultadoProcesamiento.TotalDescuento5, resultadoProcesamiento.TotalDescuento10, tiposRequeridos, depositosCreados, resultadoProcesamiento.TransporteRetenciones, request.TransporteDomicilios, request.Fecha, resultadoProcesamiento.IdxLineasDeComposicionPedidoVenta ?? new List<int>(), resultadoProcesamiento.IdxLineasComposicionHijosCombo ?? new List<int>());

                // Se pasa 'tiposRequeridos' para poder extraer el Timbrado
                var movNoConModel = ComprobantesNoContablesHelper.PrepararMovnoconModel(
                    config,
                    request.Comprobante,
                    request.Accion,
                    request.Fecha,
                    monedaCotizacionInfo.IdMoneda,
                    monedaCotizacionInfo.AsientoCotizacion,
                    monedaCotizacionInfo.Cotizacion,
                    request.Moneda?.CodMoneda ?? "",
                    pkMovnocon,
                    resultadoProcesamiento.Subtotal5,
                    resultadoProcesamiento.Subtotal10,
                    resultadoProcesamiento.TotalIva5,
                    resultadoProcesamiento.TotalIva10,
                    resultadoProcesamiento.TotalReteStaSpo,
                    resultadoProcesamiento.TotalReteSyrilix,
                    resultadoProcesamiento.TotalDescuento5,
                    resultadoProcesamiento.TotalDescuento10,
                    resultadoProcesamiento.PedidoCompra,
                    resultadoProcesamiento.IdRetencion,
                    resultadoProcesamiento.IdListaPrecio,
                    request.Empresa,
                    request.Sucursal?.Sigla,
                    request.LetraSerie,
                    request.Tipifica,
                    estadoPorLimiteCredito ?? (short)0,
                    tiposRequeridos);
                // The request's System value is stored in Operacionweb before the model is saved.
                movNoConModel.Operacionweb = request.System;
                await GuardarMovimientoNoContableAsync(dbContext, movNoConModel);
                // The internal number is read from the model after
                // GuardarMovimientoNoContableAsync returns.
                response.NroInterno = movNoConModel.Numeroint;
                // Children created during line processing are handed to the composition step,
                // together with the orphan and parent-article maps computed for each line.
                var idsHijosCreados = resultadoProcesamiento.IdsHijosCreados;

                // Composición y Huérfanos
                await ComposicionComprobantesHelper.ProcesarComposicionAsync(
                    dbContext,
                    pkMovnocon,
                    (short)request.Fecha.Year,
                    config,
                    resultadoProcesamiento.PedidoCompra,
                    resultadoProcesamiento.IdxLineasDeComposicionPedidoVenta,
                    resultadoProcesamiento.IdxLineasComposicionHijosCombo,
                    resultadoProcesamiento.HuerfanosPorLinea,
                    resultadoProcesamiento.IdArticuloPadreXLinea,
                    resultadoProcesamiento.CantidadTotalPorArticulo,
                    idsHijosCreados
                );

                // Additional data and the credit limits of the clients involved are processed
                // against the same key, and both use the context that is committed below.
                await ComprobantesNoContablesHelper.ProcesarDatosAdicionalesAsync(dbContext, pkMovnocon, request);
                await ComprobantesNoContablesHelper.ProcesarLimitesCreditoClientesEnvolvidosAsync(
                    dbContext,
                    pkMovnocon,
                    alias,
                    config);
                // The local SaveChanges is reached only inside this block. If the model were null,
                // the method would go straight to the success message.
                if (movNoConModel != null)
                {
                    // The invoice DTO is built from the prepared model and then completed with
                    // additional data and reference fields. A null CodigoAfecta or Serie is passed
                    // as an empty string.
                    var facturaImportacion = new DbIntegration.Services.FacturaParagSaveService(dbContext)
                            .GetFacturaParawinDTO(movNoConModel);

                    FacturaImportacionHelper.CompletarDatosAdicionales(dbContext, facturaImportacion, pkMovnocon, request);
                    FacturaImportacionHelper.CompletarCamposReferencia(dbContext, facturaImportacion, pkMovnocon, config.CodigoAfecta ?? "", config.Serie ?? "");

                    // Se separan la inyección de valores para Facturas y Comprobantes Venta Anticipo
                    var comprobantesVentaAnticipo = new List<string> { "COMVANT", "COMVANT_M" };
            // Anticipos no tributados
            var anticiposNoTributados = new List<string> { "COMVANTNT", "COMVANTNT_M", "RECANT", "RECANT_M", "DEVANT", "DEVANT_M" };
                    
                    // Both anticipo lists take the anticipo value injection, and every other code
                    // takes the invoice injection. For example, "RECANT" matches the second list
                    // and "COMVANT" matches the first.
                    if (comprobantesVentaAnticipo.Contains(codigoComprobante))
                    {
                        ComprobantesNoContablesHelper.InyectarValoresAnticipo(monedaCotizacionInfo, facturaImportacion);
                    }
                    else if (anticiposNoTributados.Contains(codigoComprobante))
                    {
                        ComprobantesNoContablesHelper.InyectarValoresAnticipo(monedaCotizacionInfo, facturaImportacion);
                    }
                    else
                    {
                        ComprobantesNoContablesHelper.InyectarValoresFactura(monedaCotizacionInfo, facturaImportacion);
                    }

                    // The DTO is replaced by the one returned from sales-order processing, and
                    // that returned DTO is what the Paraguay save receives.
                    facturaImportacion = await GestionPedidoVentaHelper.ProcesarPedidoVentaAsync(dbContext, facturaImportacion, config, request.ClientesDestinatarios, alias, letraSerie: request.LetraSerie, tipifica: request.Tipifica);

                    // The external save runs before the local commit. If it reports Error, the
                    // method returns without reaching this method's SaveChanges and leaves
                    // guardadoConfirmado false.
                    var respuestaParagCodInterno = await DbIntegration.FacturaPayaraSaveServiceExterno.SaveChanges(facturaImportacion, dbContext);
                    if (respuestaParagCodInterno.Error)
                    {
                        AddError(respuestaParagCodInterno.Mensaje ?? "No se pudo obtener el codigo interno de Paraguay");
                        AddError("Facturacion para Paraguay: NO se hizo ninguna grabadición / commit");
                        return response;
                    }

                    // El número y serie retornados por Paraguay (SP) se usan para actualizar la DB local y el response
                    var timbradoSucursal = tiposRequeridos.TryGetValue("TIMBRADO_SUCURSAL", out var pTimbrado) ? pTimbrado?.Valortexto : (string?)null;

                    // The number and serie returned by the external save overwrite the local
                    // movement before the commit.
                    await ComprobantesNoContablesHelper.ActualizarMovimientoNoContableAsync(dbContext, movNoConModel, respuestaParagCodInterno.numero, respuestaParagCodInterno.serie, timbradoSucursal);
                    
                    // 🔥 SALVAVIDAS DE PARAGUAY: Copiar los valores obtenidos por el SP al request
                    if (request.Comprobante != null)
                    {
                        // The request is changed in place so that FormatearComprobanteCompleto and
                        // PopulateClientInfoAsync later receive the number and serie returned by
                        // Paraguay rather than the ones that were sent.
                        request.Comprobante.NroComprobante = respuestaParagCodInterno.numero;
                        request.Comprobante.Serie = respuestaParagCodInterno.serie;
                    }

                    response.NroComprobante = respuestaParagCodInterno.numero;
                    // This runs before SaveChanges, so any change it stages on dbContext goes into
                    // the same commit as the movement.
                    ComprobantesNoContablesHelper.ActualizarEstadoCliente(dbContext, request, config, alias, estadoPorLimiteCredito);
                    
                    // This is the commit point. The flag is set only after SaveChanges returns
                    // without an exception.
                    dbContext.SaveChanges();
                    guardadoConfirmado = true;

                    // A KUDE failure is only logged as a warning. It does not reach the outer
                    // catch and does not change the response.
                    try
                    {
                        var facturacionController = new SabioAPI.Controllers.Domain.FacturacionController(dbContext);
                        await facturacionController.GenerarKudeAsync(pkMovnocon);
                    }
                    catch(Exception exKude)
                    {
                        Log.Warning(exKude, "Error al generar el KUDE tras grabar movimiento {Pkmovnocon}", pkMovnocon);
                    }

                    // Se recarga la info de predefinidos - para estar al día con los últimos cambios
                    await MovimientosNoContablesController.RecargarInformacionPredefinidosAsync(dbContext);
                    // This runs after the commit, so an exception here or in the reload above
                    // leads the catch block to report that the document was saved.
                    await FacturaParagSave(facturaImportacion);

                    // ✅ Formatear el comprobante completo para el response
                    response.Comprobante = ComprobantesNoContablesHelper.FormatearComprobanteCompleto(
                        config,
                        request.Comprobante,
                        monedaCotizacionInfo.IdMoneda,
                        monedaCotizacionInfo.AsientoCotizacion,
                        monedaCotizacionInfo.Cotizacion,
                        pkMovnocon,
                        response.NroInterno,
                        TimeSpan.Zero,
                        tiposRequeridos);
                }

                // Earlier entries, such as validation errors that did not stop the save, are
                // cleared, so a successful call returns only the success text.
                _erroresValidacion.Clear();
                AddError("Guardado Exitoso");

                // ✅ Poblar Paraguay si aplica
                await SabioAPI.Services.Comprobantes.ComprobantesParaguayHelper.PopulateClientInfoAsync(response, request);

                // Client details for Paraguay are filled in just above, after the success message
                // has been added.
                return response;
            }
            catch (Exception ex) when (ex.GetTipo() is ExceptionType.Unexpected or ExceptionType.DatabaseConnection or ExceptionType.BusinessLogicError)
            {
                var tipo = ex.GetTipo();
                // The log records the number and code as they stand in the request, which is the
                // Paraguay number when the failure happened after it was copied in.
                Log.Error(
                    ex,
                    "Error al grabar comprobante no contable. TipoError: {TipoError}, NroComprobante: {NroComprobante}, Comprobante: {Comprobante}, Emisor: {Emisor}",
                    tipo,
                    request.Comprobante.NroComprobante,
                    request.Comprobante.CodComprobante,
                    request.Timbrado?.Emisor);

                if (tipo == ExceptionType.DatabaseConnection)
                {
                    AddError($"Error de conexión con la base de datos al intentar guardar el comprobante: {ex.Message}");
                }
                else if (tipo == ExceptionType.BusinessLogicError)
                {
                    AddError($"Error de lógica de negocio al procesar los datos del comprobante: {ex.Message}");
                }
                else
                {
                    if (ex.InnerException != null)
                    {
                        // Database errors are often wrapped twice. The innermost message within
                        // two levels is shown, falling back to the first inner message when there
                        // is no second level.
                        string detalle = ex.InnerException.InnerException?.Message ?? ex.InnerException.Message;
                        AddError("Error de BD al guardar el comprobante y características: " + detalle);
                    }
                    else
                    {
                        AddError($"Error al guardar el comprobante: {ex.Message}");
                    }
                }
                
                // This message is only added when the exception happens before SaveChanges. After
                // it, for example while reloading predefined data or in the second
                // FacturaParagSave, the document is already committed.
                if (!guardadoConfirmado)
                {
                    AddError("Nada se guardó ni afectó la Base de datos de Sabio");
                }
                else
                {
                    AddError("El comprobante se guardó en la Base de datos de Sabio, pero ocurrió un error posterior");
                }
                return response;
            }
        }
    }
}
