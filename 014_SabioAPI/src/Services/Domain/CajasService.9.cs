using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using QuataTia.Interfaces.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio que implementa la lógica de negocio de CAJAS (cobranza).
    /// </summary>
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Issues one full receipt per requested invoice of an open shift and reports how many
        /// succeeded (Ok) and failed (Mal); per-invoice failures never stop the loop.
        /// </summary>
        public async Task<CajasCobrarMasivoResponseDTO> CobrarMasivoAsync(CajasCobrarMasivoRequestDTO request)
        {
            CajasCobrarMasivoResponseDTO response = new();

            try
            {
                string? alias = GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                    return response;
                }

                // A missing shift number and an empty item list report the same message, because
                // both mean nothing can be collected.
                if (request.NroTurno <= 0 || request.Items == null || request.Items.Count == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Debe seleccionar al menos una factura.");
                    return response;
                }

                string comprobanteRec = (request.ComproREC ?? string.Empty).Trim();
                string comprobanteRep = (request.ComproREP ?? string.Empty).Trim();
                // REC is the default voucher for every non-Presup invoice, so it must exist before
                // any work starts.
                if (string.IsNullOrEmpty(comprobanteRec))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("No se encuentra definido en el sistema el comprobante necesario.");
                    return response;
                }

                // AsNoTracking: sólo lecturas; la escritura va por el servicio de cobros y pagos,
                // no por este contexto.
                using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

                // 1) Turno de caja, para sacar el número de caja.
                var turno = await db.Movcajas.AsNoTracking()
                    .Where(m => m.Nromov == request.NroTurno)
                    .Select(m => new { m.Nromov, m.Nrocaj, m.Feccie })
                    .FirstOrDefaultAsync();
                // Checked before permissions, so an unknown shift reports not found rather than
                // unauthorized.
                if (turno == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el turno de caja.");
                    return response;
                }

                // 2) No se cobra con una caja a la que el usuario no tenga acceso.
                bool tienePermisoCaja = await _permisosService.TienePermisoCajaAsync(alias, turno.Nrocaj);
                if (!tienePermisoCaja)
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }

                // 3) El turno tiene que estar abierto (sin cierre, Feccie nulo).
                if (turno.Feccie != null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Debe elegir una caja abierta para cobrar.");
                    return response;
                }

                // 4) La cuenta de la caja.
                string? cuentaCaja = await (from cc in db.Ctacaja.AsNoTracking()
                                            join p in db.Plancuentas.AsNoTracking() on cc.Ctacaj equals p.Cuenta
                                            where cc.Caja == (int)turno.Nrocaj
                                            orderby p.Moneda, p.Cuenta
                                            select p.Cuenta).FirstOrDefaultAsync();
                // Empty when the register has no linked account; otherwise the first by currency,
                // then by account code.
                string cuentaCajaTrim = cuentaCaja ?? string.Empty;

                // 5) Las facturas del turno, para cobrar en la cuenta que les corresponde.
                Dictionary<int, FacturaACobrar> facturas = await LeerFacturasACobrarAsync(
                    db,
                    request.NroTurno,
                    request.Items.Select(i => i.Asiento).Where(a => a > 0).Distinct().ToList());

                var erroresDetalle = new List<string>();
                foreach (var item in request.Items)
                {
                    // Asientos of zero or below were left out of the read, so they land here as
                    // failures, as do invoices of another shift and a null or zero balance.
                    if (!facturas.TryGetValue(item.Asiento, out FacturaACobrar? factura) ||
                        factura.Saldo == null ||
                        factura.Saldo == 0)
                    {
                        response.Mal++;
                        erroresDetalle.Add("Una factura no es de este turno o ya no tiene saldo pendiente.");
                        continue;
                    }

                    // Invoices marked Presup use the REP voucher. REP is not required up front, so
                    // a missing one fails only those invoices, not the whole request.
                    string comprobante = factura.Presup ? comprobanteRep : comprobanteRec;
                    if (string.IsNullOrEmpty(comprobante))
                    {
                        response.Mal++;
                        erroresDetalle.Add("Primero ingrese un comprobante válido.");
                        continue;
                    }

                    // The receipt always settles the whole pending balance; the cash line, the
                    // application and its reference balance all carry this same amount.
                    decimal monto = factura.Saldo.Value;
                    ComprobanteContableRequestDTO grabar = new()
                    {
                        CodigoComprobante = comprobante,
                        Fecha = DateTime.Today,
                        // A la cuenta propia de la factura.
                        Cuenta = factura.Cuenta,
                        MontoTotal = monto,
                        TurnoCaja = request.NroTurno,
                        Moneda = 1,
                        Tasa = 1,
                        // Cobro en pesos completo en la caja: un único efectivo en la cuenta de la caja.
                        Efectivo =
                        [
                            new EfectivoLineaDTO
                            {
                                CuentaCaja = cuentaCajaTrim,
                                Monto = monto,
                                Moneda = 1,
                                Tasa = 1,
                                Pesos = monto
                            }
                        ],
                        Aplicaciones =
                        [
                            new AplicacionLineaDTO
                            {
                                Asient = item.Asiento,
                                Aplica = monto,
                                Compro = factura.Compro,
                                Signo = factura.Signo,
                                SaldoReferencia = monto
                            }
                        ]
                    };

                    GrabarComprobanteContableResponseDTO cobro =
                        await _cobrosPagosService.GrabarComprobanteCobroPagoAsync(grabar);
                    if (cobro.Success)
                    {
                        response.Ok++;
                    }
                    else
                    {
                        response.Mal++;
                        // Failures without detail still count in Mal but add no text to the
                        // message.
                        if (!string.IsNullOrWhiteSpace(cobro.Error?.Detail))
                        {
                            erroresDetalle.Add(cobro.Error.Detail.Trim());
                        }
                    }
                }

                // With no collected details the text would end in ": ", so TrimEnd leaves "Hubo 2
                // errores al generar recibos"; Distinct keeps one copy of each repeated message.
                response.Mensaje = response.Mal == 0
                    ? $"Se generaron {response.Ok} recibos exitosamente."
                    : $"Hubo {response.Mal} errores al generar recibos: {string.Join(" ", erroresDetalle.Distinct())}".TrimEnd(' ', ':') +
                      (response.Ok > 0 ? $" Se generaron {response.Ok} recibos." : string.Empty);
                // Partial results count as success: 3 Ok and 1 Mal gives Success true with the
                // error text in Mensaje; only Ok 0 with Mal above 0 sets Error.
                response.Success = response.Ok > 0 || response.Mal == 0;
                if (!response.Success)
                {
                    response.Error = CreateGenericError(response.Mensaje, null, 500);
                }
                return response;
            }
            catch (Exception ex)
            {
                // Any exception ends the whole batch; the response then carries only the generic
                // error, not the partial Ok and Mal counts.
                Comunes.MyLogger.logger.Error(ex, "CajasService.CobrarMasivoAsync turno {Turno}", request.NroTurno);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo completar el cobro masivo.", null, 500);
                return response;
            }
        }
    }
}
