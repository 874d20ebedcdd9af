/*
 * Loads a saved non-accounting voucher by internal number and rebuilds it as a cart response with
 * configuration, header, article lines and images. The public method checks the caller's alias
 * claim and the parameters, then resolves the voucher configuration. It then reads the header,
 * detail, transport, address, work and article presentation rows through one per-user context.
 * Each top-level detail row is mapped by MapearDetalleNoConGrabado, then adjusted with
 * internal-tax amounts and packaging text. Header amounts are divided by the stored rate when a
 * foreign currency applies, and failures are returned in the response's Error with an HTTP-style
 * status instead of being thrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Comunes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.Calculators;
using SabioAPI.Services.Comprobantes;
using System.Security.Claims;
using Npgsql;
using SabioDbContext;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        public async Task<ComprobanteNoContableEnCarritoDTO> ObtenerComprobanteNoContableGrabadoAsync(
            string codigoComprobante, int numint)
        {
            // Success stays false unless every step below completes, so each early return only
            // needs to set Error.
            var response = new ComprobanteNoContableEnCarritoDTO { Success = false };
            try
            {
                // The lowercased alias drives both the configuration lookup and the per-user
                // context; a missing claim gives 401.
                var username = _contextAccessor.HttpContext?.User?
                    .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(username))
                {
                    response.Error = new ErrorModelDTO { StatusCode = 401, ErrorTitle = "Unauthorized" };
                    return response;
                }

                // A non-positive number or a blank code gives 400 before any database work.
                if (numint <= 0 || string.IsNullOrWhiteSpace(codigoComprobante))
                {
                    response.Error = new ErrorModelDTO { StatusCode = 400, ErrorTitle = "Parámetros inválidos" };
                    return response;
                }

                // The code is normalized once, so " abc " is looked up as "ABC".
                var compuesto = codigoComprobante.Trim().ToUpperInvariant();

                ComprobanteNoContableConfigDTO configComprobante;
                // Only InvalidOperationException from the configuration lookup becomes 404; any
                // other exception reaches the outer catch as 500.
                try
                {
                    configComprobante = await _sistemaConfigService
                        .GetConfigComprobanteNoContableAsync(username, compuesto);
                }
                catch (InvalidOperationException iex)
                {
                    response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = iex.Message };
                    return response;
                }

                using var context = _sabioDbContextFactory.CreateDbContext(username);

                var cabDb = await context.Movnocontables.AsNoTracking()
                    .FirstOrDefaultAsync(m => m.Numint == numint);
                // The header must exist and its Compro must match the requested code ignoring
                // case, so a number belonging to another voucher code returns 404.
                if (cabDb == null || !string.Equals(cabDb.Compro, compuesto, StringComparison.OrdinalIgnoreCase))
                {
                    response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = "Comprobante no encontrado" };
                    return response;
                }

                // Only rows whose Eshijo is not true become top-level lines, ordered by Orden and
                // then Numint; child rows are attached later by the composition helper.
                var detalleRows = await context.Detmovnoconart.AsNoTracking()
                    .Where(d => d.Numero == numint && d.Eshijo != true)
                    .OrderBy(d => d.Orden)
                    .ThenBy(d => d.Numint)
                    .ToListAsync();

                var transporte = await context.Movtransporte.AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Nummov == numint);

                // Casting to int? makes a missing address come back as null rather than 0.
                var domiciliosNocon = await context.Movnocon_Domicilios.AsNoTracking()
                    .Where(d => d.Nocon == numint)
                    .Select(d => (int?)d.Domici)
                    .FirstOrDefaultAsync();

                int? obrasMov = await context.Movobras.AsNoTracking()
                    .Where(o => o.Nummov == numint && o.Numobr > 0)
                    .Select(o => (int?)o.Numobr)
                    .FirstOrDefaultAsync();

                // The cost center comes from the first detail row; the header falls back to 1 when
                // there are no rows.
                var cencosDesdeDetalle = detalleRows.Count > 0 ? (short?)detalleRows[0].Cencos : null;

                // Codes are trimmed, blanks dropped and duplicates removed before the single
                // article query.
                var codigosDetalle = detalleRows.Select(d => (d.Codart ?? string.Empty).Trim())
                    .Where(c => c.Length > 0).Distinct().ToList();

                var articulosDetalle = await context.Articulos.AsNoTracking()
                    .Where(a => codigosDetalle.Contains(a.Codigo))
                    .Select(a => new { a.Codigo, a.Unidad, a.Cantid })
                    .ToListAsync();
                // Grouping by trimmed code keeps one entry per code even when stored codes carry
                // padding; the first match wins.
                var presentacionPorCodigo = articulosDetalle
                    .GroupBy(a => a.Codigo.Trim())
                    .ToDictionary(g => g.Key, g => g.First());

                // A rate is used only when the currency is not 1 (null counts as 1) and the stored
                // rate is non-zero, e.g. currency 2, rate 1000, Neto1 50000 gives 50; otherwise 1
                // avoids any conversion.
                var tasaGrabada = (cabDb.Moneda ?? 1) != 1 && cabDb.Tasa != null && cabDb.Tasa != 0m
                    ? cabDb.Tasa.Value
                    : 1m;

                // A missing voucher-type row yields the default Tipo, so tipoReal is false.
                bool tipoReal = await context.Comprobantes.AsNoTracking()
                    .Where(c => c.Codigo == cabDb.Compro)
                    .Select(c => c.Tipo)
                    .FirstOrDefaultAsync() == 2;

                var impintPorRenglon = MontosImpIntGrabados(cabDb, detalleRows, tipoReal);
                var lineas = detalleRows.Select(row =>
                {
                    var linea = MapearDetalleNoConGrabado(row);
                    // The VAT code and percentage are cleared after mapping, while Subtotal and
                    // PrecioFinal keep the VAT-inclusive values computed from row.Iva.
                    linea.AlicuotaIvaCodigo = null;
                    linea.Articulo.PorcentajeIVA = 0m;

                    if (row.Lispre > 0)
                        linea.Articulo.ListaPreciosUsada = row.Lispre;

                    if (!string.IsNullOrEmpty(linea.CodArt))
                    {
                        // The internal-tax amount is looked up by the row's Numint and replaces
                        // the mapped value only when one was calculated.
                        if (impintPorRenglon.TryGetValue(row.Numint, out var montoCalc))
                        {
                            linea.Articulo.MontoImpInt = montoCalc;
                        }

                        if (presentacionPorCodigo.TryGetValue(linea.CodArt.Trim(), out var art))
                        {
                            linea.Articulo.Unidad = art.Unidad;
                            var cantidadArticulo = art.Cantid ?? 0m;
                            // A unit count above 1 is shown as a box, e.g. Cantid 12 gives "CAJA X
                            // 12"; otherwise the unit value is shown as text.
                            linea.PresentacionArticulo = cantidadArticulo > 1
                                ? "CAJA X " + cantidadArticulo.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                                : art.Unidad.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                    return linea;
                }).ToList();

                // Runs after the lines are built so child detail rows can be attached to their
                // already-mapped parent lines.
                await ComposicionComprobantesHelper.AdjuntarHijosNoContableAsync(
                    context, numint, detalleRows, lineas);

                // Amounts go through Redondear (divided by the rate, four decimals), while the
                // rates, percentages and quantities are copied as stored.
                var cabecera = new CabeceraComprobanteNoContableDTO
                {
                    Compro = cabDb.Compro,
                    Numint = cabDb.Numint,
                    Nrocom = cabDb.Nrocom,
                    Fecha = cabDb.Fecha ?? DateTime.Now,
                    Fecven = cabDb.Fecven,
                    Ctacte = cabDb.Ctacte,
                    Moneda = cabDb.Moneda ?? 1,
                    Neto1 = Redondear(cabDb.Neto1, 4),
                    Neto2 = Redondear(cabDb.Neto2, 4),
                    Nograb = Redondear(cabDb.Nograb, 4),
                    Iva1 = Redondear(cabDb.Iva1, 4),
                    Iva2 = Redondear(cabDb.Iva2, 4),
                    Descue = Redondear(cabDb.Descue, 4),
                    Impint = Redondear(cabDb.Impint, 4),
                    Alicu1 = cabDb.Alicu1 ?? 0m,
                    Alicu2 = cabDb.Alicu2 ?? 0m,
                    Pordes = cabDb.Pordes ?? 0m,
                    Strdes = cabDb.Strdes,
                    Texto1 = cabDb.Texto1,
                    Texto2 = cabDb.Texto2,
                    Canti1 = cabDb.Canti1 ?? 0m,
                    Canti2 = cabDb.Canti2 ?? 0m,
                    DomicilioCuenta = domiciliosNocon,
                    Obra = obrasMov,
                    Cencos = cencosDesdeDetalle ?? (short)1,
                    Rentabilidad = NoConDatosCalculoHelper.CalcularRentabilidadGlobal(lineas, cabDb.Pordes ?? 0m),
                    Lispre = cabDb.Lispre,
                    Vended = cabDb.Vended,
                    NroDespacho = cabDb.Nrodes,
                    Estado = cabDb.Estado,
                    Deposi = cabDb.Deposi,
                    Observ = cabDb.Observ,
                    Atenci = cabDb.Atenci,
                    Titula = cabDb.Titula,
                    Tasa = cabDb.Tasa ?? 1m,
                    Transporte = transporte?.Numtra,
                    Chofer = transporte?.Numcho,
                    Vehiculo = transporte?.Numveh,
                    Total = tasaGrabada != 1m
                        ? Math.Round(((cabDb.Neto1 ?? 0m) + (cabDb.Neto2 ?? 0m) + (cabDb.Nograb ?? 0m) +
                            (cabDb.Iva1 ?? 0m) + (cabDb.Iva2 ?? 0m)) / tasaGrabada, 2, MidpointRounding.AwayFromZero)
                        : cabDb.Total ?? 0m,
                    CantidadLineas = lineas.Count,
                    TalonarioGrabado = await ComprobanteLetraTalonarioHelper
                        .ResolverTalonarioGrabadoAsync(context, cabDb.Compro!, cabDb.Nrocom)
                };

                // Local function that captures tasaGrabada, e.g. 1234.56789 at rate 1 rounds to
                // 1234.5679.
                decimal Redondear(decimal? valor, int decimales)
                {
                    var importe = valor ?? 0m;
                    if (tasaGrabada != 1m)
                        importe /= tasaGrabada;
                    return Math.Round(importe, decimales, MidpointRounding.AwayFromZero);
                }

                response.Success = true;
                response.Configuracion = configComprobante;
                response.Cabecera = cabecera;
                response.LineasArticulos = lineas;
                // Images are read last, through the same context, before it is disposed.
                response.Imagenes = await ObtenerImagenesMovAsync(context, numint);
                return response;
            }
            catch (Exception ex)
            {
                // Any unexpected failure is logged and returned as 500 carrying the exception
                // message.
                MyLogger.logger.Error(ex, "Error en ObtenerComprobanteNoContableGrabadoAsync");
                response.Error = new ErrorModelDTO { StatusCode = 500, ErrorTitle = ex.Message };
                return response;
            }
        }

        /// <summary>
        /// Un renglón grabado de Detmovnoconart como línea del carrito: Descue es porcentaje y el IVA
        /// se suma sobre el neto (precio 100, descuento 10, IVA 21: neto 90, final 108,9).
        /// </summary>
        private static LineaCarritoConArticuloDTO MapearDetalleNoConGrabado(DetmovnoconartModel row)
        {
            // Null row values are treated as zero, so a row without a price maps to zero amounts
            // rather than failing.
            decimal cantidad = row.Cantid ?? 0m, precio = row.Preuni ?? 0m, descuento = row.Descue ?? 0m, iva = row.Iva ?? 0m;
            // Net is per unit after the percentage discount, e.g. 100 with 10 gives 90.
            decimal neto = precio * (1m - descuento / 100m);
            // Subtotal multiplies quantity by the VAT-inclusive net, so 2 units of the summary
            // example give 217.8. PrecioFinal adds VAT to the undiscounted price, so 100 at 21
            // gives 121. MontoDtoLinea is 10 and ImpIvaUnitario is 18.9.
            return new LineaCarritoConArticuloDTO
            {
                Cantidad = cantidad,
                Presen = row.Presen ?? 0m,
                UnidadesPorBulto = PresentacionLineaCalculo.UnidadesPorBultoGrabado(cantidad, row.Presen ?? 0m),
                NoImprime = (row.Noimpr ?? 0) != 0,
                Subtotal = cantidad * neto * (1m + iva / 100m),
                Fecha = row.Fecent ?? DateTime.Today,
                NumintRenglon = row.Numint,
                Articulo = new LineaArticuloDTO
                {
                    CodigoArticulo = (row.Codart ?? string.Empty).Trim(),
                    Descripcion = row.Descri ?? string.Empty,
                    PrecioUnitario = precio,
                    PrecioFinal = precio * (1m + iva / 100m),
                    Descuento = descuento,
                    PorcentajeIVA = iva,
                    StringDescuentos = row.Strdes ?? string.Empty,
                    CostoReposicion = row.Cosrep ?? 0m,
                    MontoNeto = neto,
                    MontoDtoLinea = precio - neto,
                    ImpIvaUnitario = neto * iva / 100m,
                    TotIvaUnitario = neto * (1m + iva / 100m),
                    Peso = row.Peso ?? 0m,
                    Ubicacion = row.Ubicar,
                    ListaPreciosUsada = row.Lispre
                }
            };
        }
    }
}
