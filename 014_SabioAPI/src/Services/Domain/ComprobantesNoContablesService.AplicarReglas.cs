/*
 * Builds the response that preloads a non-accounting voucher from a set of rule lines. It reads
 * the company alias from the user's claims, loads that voucher's configuration and a per-company
 * database context, and decides whether VAT is itemized from the customer account's tax regime. It
 * then filters the rule lines, fills the header and transport data from the first remaining line,
 * and prices each article through CalcularArticuloEnComprobanteAsync before building its line. A
 * missing alias returns early, and any other exception ends with Success false and the exception
 * message.
 */
using Comunes;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SabioAPI;
using SabioAPI.Services.Comprobantes;
using QuataTia.Calculators;
using QuataTia.DTOs;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        /// <summary>
        /// The response is never null. Failures show as Success false with Error set, while a rule
        /// set that filters down to nothing returns the default response with no lines.
        /// </summary>
        public async Task<AplicarReglasResponse> AplicarReglasAsync(
            AplicarReglasRequest request)
        {
            AplicarReglasResponse response = new AplicarReglasResponse();

            try
            {
                // The alias is lowercased so claim casing does not change which configuration and
                // database are used. A missing HttpContext, user or claim all give null and take
                // the early return.
                var empresaAlias = _contextAccessor.HttpContext?.User?
                    .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(empresaAlias))
                {
                    response.Success = false;
                    response.Error = "Alias no identificado.";
                    return response;
                }

                var cfg = await _sistemaConfigService
                    .GetConfigComprobanteNoContableAsync(empresaAlias, request.CodigoComprobante);

                using var bd = _sabioDbContextFactory.CreateDbContext(empresaAlias);

                // VAT is itemized by default, so with NroCuenta zero or negative it stays true.
                // Regime 1 keeps it true without a lookup. Any other regime takes its Disiva flag,
                // and a null flag turns itemizing off.
                bool discrimina = true;
                if (request.NroCuenta > 0)
                {
                    var regiva = await bd.Cuentas.AsNoTracking()
                        .Where(c => c.Numint == request.NroCuenta)
                        .Select(c => c.Regiva)
                        .FirstOrDefaultAsync();
                    if (regiva != 1)
                    {
                        var disiva = await bd.Regiva.AsNoTracking()
                            .Where(r => r.Numero == regiva).Select(r => r.Disiva)
                            .FirstOrDefaultAsync();
                        discrimina = disiva ?? false;
                    }
                }

                // The count of lines left after filtering decides the early return below, so every
                // later step may index lineasFiltradas[0].
                var lineasFiltradas = PasarReglasCalculo
                .FiltrarAplicadas(request.Lineas, cfg.PasaCeroPorRegla);

                if (lineasFiltradas.Count == 0)
                {
                    // No quedó ninguna línea para precargar: se devuelve
                    // el cabezal vacío.
                    return response;
                }

                var opts = new NoConCalculoOptions
                {
                    DiscriminaIVA = discrimina
                    ,
                    MuestraPrecioFinal = cfg.MuestraPrecioFinal,
                    UnidadColumnaPresentacion = cfg.MuestraColumnaEnUnidad
                };

                // The header comes only from the first filtered line. Transport data is looked up
                // only when the configuration enables transports and that line has a positive
                // Numero. Ordering by Numint takes the movement's lowest-numbered transport row.
                QuataTia.Calculators.PasarReglasCalculo.CompletarCabecera(response, lineasFiltradas[0]);
                if (cfg.ConTransportes && lineasFiltradas[0].Numero > 0)
                {
                    var numeroOrigen = lineasFiltradas[0].Numero;
                    var tran = await bd.Movtransporte.AsNoTracking()
                        .Where(t => t.Nummov == numeroOrigen)
                        .OrderBy(t => t.Numint)                                   // primer gasto cargado
                        .Select(t => new { t.Numtra, t.Numcho, t.Numveh })
                        .FirstOrDefaultAsync();
                    if (tran != null)
                    {
                        response.Transporte = tran.Numtra;
                        response.Chofer = tran.Numcho;
                        response.Vehiculo = tran.Numveh;
                    }
                }

                // La regla del comprobante manda sobre los descuentos.
                if (!cfg.PermiteDtosGenerales)
                {
                    // This runs after CompletarCabecera, so it overrides any general discount
                    // copied into the header.
                    response.DescuentoGeneralPorcentaje = 0m;
                    response.StrdesGeneral = null;
                }

                // Una consulta por cada comprobante distinto de las reglas
                // (no por artículo): las reglas pueden mezclar distintos
                // comprobantes y cada uno tiene su propia configuración.
                Dictionary<string, bool> fijaPorComprobante = new(StringComparer.OrdinalIgnoreCase);
                // Codes are trimmed and blanks skipped, so lines with null or blank Compro later
                // read false through GetValueOrDefault.
                foreach (var compro in lineasFiltradas.Select(a => (a.Compro ?? string.Empty).Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var cfgCompro = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(empresaAlias, compro);
                        fijaPorComprobante[compro] = cfgCompro.AlRecalcularNoTocarDtos;
                    }
                    catch (InvalidOperationException)
                    {
                        fijaPorComprobante[compro] = false; // sin configuracion: el recalculo tapa los descuentos de la regla
                    }
                }

                foreach (var regla in lineasFiltradas)
                {
                    // articulo stays null when the calculation fails or throws. The line is still
                    // built from the rule alone, so one bad article does not drop it.
                    LineaArticuloDTO? articulo = null;
                    try
                    {
                        var calc = await CalcularArticuloEnComprobanteAsync(new CalcularArticuloRequest
                        {
                            CodigoComprobante = request.CodigoComprobante,
                            NroCliente = request.NroCuenta,
                            CodigoArticulo = regla.Codart,
                            Cantidad = PasarReglasCalculo.CantidadAplicada(regla),
                            NroDeposito = request.Deposito > 0 ? request.Deposito : null
                        }, empresaAlias);
                        if (calc.Success) articulo = calc.Articulo;
                    }
                    catch (Exception setEx)
                    {
                        MyLogger.logger.Warning(setEx, "AplicarReglasAsync SetArticulo {Codart}", regla.Codart);
                    }

                    var linea = PasarReglasCalculo.CrearLinea(regla, opts, articulo);
                    // Política del comprobante: los descuentos de la regla entran como estaban y el
                    // artículo recalcula impuestos/importes sobre ese descuento.
                    linea.FijaDescuento = fijaPorComprobante.GetValueOrDefault((regla.Compro ?? string.Empty).Trim());
                    response.Lineas.Add(linea);
                }

                // La obs. de cada regla se concatena como prefijo de la observación.
                response.ObsolmedornPrefijo = PasarReglasCalculo
                    .ArmarObsolmedornPrefijo(lineasFiltradas, cfg.NoPasarObservaPorRegla);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "AplicarReglasAsync");
                // Lines and header fields set before the exception remain in the response
                // alongside the error.
                response.Success = false;
                response.Error = ex.Message;
            }

            return response;
        }
    }
}
