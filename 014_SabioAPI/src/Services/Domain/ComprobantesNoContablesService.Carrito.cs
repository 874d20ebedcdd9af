/*
 * Prices one article as a line of a non-accounting voucher, and turns an account's cart into such
 * a voucher. CalcularArticuloEnComprobanteAsync resolves the company alias, loads the voucher
 * configuration, and reads the article with its rubro and marca through optional joins. It then
 * gets price and discounts from _preciosService, builds the line, and lets
 * NoConCalculoMotor.CalcSubTot fill the subtotals. ObtenerComprobanteNoContableEnCarritoAsync
 * reads the cart rows in order and prices each one with that method, passing the alias along. It
 * drops rows that fail, builds the header and totals it with TotalizarCarrito. Both methods return
 * errors inside their DTOs instead of throwing.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Services.MercadoLibre;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Cálculo de un artículo dentro del comprobante y lectura del carrito de la cuenta como comprobante NoCon.
/// </summary>
public partial class ComprobantesNoContablesService
{
    /// <summary>
    /// empresaAlias lets a caller with no usable HTTP user supply the alias; only the value taken
    /// from the claim is lowercased here.
    /// </summary>
    public async Task<CalcularArticuloResponse> CalcularArticuloEnComprobanteAsync(CalcularArticuloRequest request, string empresaAlias = null)
    {
        try
        {
            string alias = empresaAlias ?? _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
                return new CalcularArticuloResponse { Success = false, Error = "No se pudo obtener el alias del usuario.", ErrorCode = "SIN_ALIAS" };

            // Only CodArtSobreFac from this configuration is used below, when the subtotal is
            // computed.
            var config = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, request.CodigoComprobante);
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // A null code throws here and ends up in the catch as ERROR_CALCULO.
            string codigo = request.CodigoArticulo.Trim();

            // Both joins are left joins: a missing subrubro gives Rubro 0, and a missing modelo or
            // null Marca gives Marca 0, so discounts still get computed.
            var art = await (from a in db.Articulos.AsNoTracking()
                             where a.Codigo == codigo
                             join s in db.Subrubros_Art on a.Subrub equals s.Numero into subrubros
                             from s in subrubros.DefaultIfEmpty()
                             join m in db.Modelo on a.Modelo equals m.Numero into modelos
                             from m in modelos.DefaultIfEmpty()
                             select new { a.Descri, a.Peso, a.Ubicac, a.Moneda, Rubro = s != null ? s.Rubro : (short)0, a.Subrub, Marca = m != null ? m.Marca ?? 0 : 0, a.Sindto })
                .FirstOrDefaultAsync();
            // An unknown code gets its own error code, separate from calculation errors.
            if (art == null)
                return new CalcularArticuloResponse { Success = false, Error = $"El artículo {codigo} no existe.", ErrorCode = "ARTICULO_INEXISTENTE" };

            // Se vende a precio de lista (valor 4). Lista, moneda y fecha que no vienen en el pedido: lista 1, la moneda del artículo y hoy.
            short lista = request.NroLista ?? 1;
            short moneda = request.NroMoneda ?? art.Moneda;
            // Base data is loaded for this one code; if it is missing, basePrecio stays null and
            // cost, IVA and internal tax fall back to 0.
            var bases = await _preciosService.ObtenerDatosBasePreciosAsync(db, new List<string> { codigo });
            bases.TryGetValue(codigo, out var basePrecio);
            decimal precio = await _preciosService.CalcularPrecioArticuloAsync(db, codigo, 4, lista, moneda, request.Fecha ?? DateTime.Today, bases);

            // Sindto counts as 1 only when it is true, so null means 0; Cantidad is passed along
            // with the client so quantity-dependent discounts apply.
            var descuentos = await _preciosService.CalcularDescuentosArticulosAsync(db,
                new() { (codigo, art.Rubro, art.Subrub, art.Marca, (short)(art.Sindto == true ? 1 : 0), request.Cantidad) }, request.NroCliente);
            descuentos.TryGetValue(codigo, out var descuento);

            // MontoImpInt is price times the internal-tax percentage: with price 200 and Impint 8,
            // 200 × 8 / 100 = 16, rounded to 4 decimals.
            var linea = new LineaCarritoConArticuloDTO
            {
                Articulo = new LineaArticuloDTO
                {
                    CodigoArticulo = codigo,
                    Descripcion = art.Descri?.Trim() ?? string.Empty,
                    Peso = art.Peso ?? 0m,
                    PrecioUnitario = precio,
                    CostoReposicion = basePrecio?.Cosrep ?? 0m,
                    PorcentajeIVA = basePrecio?.Iva ?? 0m,
                    PorcentajeImpInt = basePrecio?.Impint ?? 0m,
                    MontoImpInt = Math.Round(precio * (basePrecio?.Impint ?? 0m) / 100m, 4),
                    Descuento = descuento?.Descue ?? 0m,
                    StringDescuentos = descuento?.Strdes ?? string.Empty,
                    IdsDescuentos = descuento?.DescuentosIds ?? new(),
                    Ubicacion = art.Ubicac,
                    ListaPreciosUsada = lista,
                    MonedaArticulo = art.Moneda,
                    DiscriminaIVA = await MercadoLibreVentasErp.DiscriminaAsync(db, request.NroCliente, default)
                },
                Cantidad = request.Cantidad,
                Fecha = DateTime.Now
            };
            // The subtotal is computed on the line here, but only the Articulo part is returned,
            // so Cantidad and Fecha on this line serve only this calculation.
            NoConCalculoMotor.CalcSubTot(linea, new NoConCalculoOptions
            {
                DiscriminaIVA = linea.Articulo.DiscriminaIVA,
                CodArtSobreFac = config.CodArtSobreFac
            });
            return new CalcularArticuloResponse { Articulo = linea.Articulo };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en CalcularArticuloEnComprobanteAsync");
            // Any exception, including one from the configuration or price services, is returned
            // as ERROR_CALCULO with its message.
            return new CalcularArticuloResponse { Success = false, Error = ex.Message, ErrorCode = "ERROR_CALCULO" };
        }
    }

    public async Task<ComprobanteNoContableEnCarritoDTO> ObtenerComprobanteNoContableEnCarritoAsync(string codigoComprobante, int nroCuenta, bool ignorarCacheStock = false)
    {
        try
        {
            // This method takes the alias only from the claim, and reports a missing one as 401.
            string alias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
                return new ComprobanteNoContableEnCarritoDTO { Success = false, Error = new ErrorModelDTO { StatusCode = 401, ErrorTitle = "No se pudo obtener el alias del usuario." } };

            var resultado = new ComprobanteNoContableEnCarritoDTO
            {
                Configuracion = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, codigoComprobante)
            };
            List<SabioDbContext.CarritoModel> renglones;
            // The context is disposed before the loop, since each row's calculation opens its own
            // context; ordering by Fecha and then Hora keeps the rows in the order they were
            // added.
            using (var db = _sabioDbContextFactory.CreateDbContext(alias))
                renglones = await db.Carrito.AsNoTracking().Where(c => c.Cliente == nroCuenta).OrderBy(c => c.Fecha).ThenBy(c => c.Hora).ToListAsync();

            // Cada renglón del carrito se calcula como un artículo del comprobante; uno que no se
            // puede calcular queda afuera.
            foreach (var renglon in renglones)
            {
                // Each row repeats the configuration read and the article queries, so a cart of N
                // rows makes N separate calculations.
                var calculo = await CalcularArticuloEnComprobanteAsync(new CalcularArticuloRequest
                {
                    CodigoComprobante = codigoComprobante,
                    NroCliente = nroCuenta,
                    CodigoArticulo = renglon.Codart,
                    Cantidad = renglon.Cantid ?? 0m
                }, alias);
                // Failed rows are dropped silently, so the header's line count reflects only the
                // rows that priced.
                if (!calculo.Success || calculo.Articulo == null) continue;
                // A null cart quantity becomes 0, the presentation is fixed at 1, and a row
                // without a date takes today.
                var linea = new LineaCarritoConArticuloDTO { Articulo = calculo.Articulo, Cantidad = renglon.Cantid ?? 0m, Presen = 1m, Fecha = renglon.Fecha ?? DateTime.Today };
                // The subtotal is recomputed with the cart's quantity; these options carry only
                // DiscriminaIVA.
                NoConCalculoMotor.CalcSubTot(linea, new NoConCalculoOptions { DiscriminaIVA = calculo.Articulo.DiscriminaIVA });
                resultado.LineasArticulos.Add(linea);
            }

            // Lispre takes the list used by the first line, or 1 when no line priced.
            resultado.Cabecera = new CabeceraComprobanteNoContableDTO
            {
                Compro = codigoComprobante,
                Ctacte = nroCuenta,
                Fecha = DateTime.Today,
                Lispre = resultado.LineasArticulos.Select(l => l.Articulo.ListaPreciosUsada).FirstOrDefault((short)1),
                CantidadLineas = resultado.LineasArticulos.Count
            };
            // Netos, IVA, alícuotas y total de la cabecera salen de las líneas como en el resto del carrito.
            TotalizarCarrito(resultado.Cabecera, resultado.LineasArticulos);
            return resultado;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en ObtenerComprobanteNoContableEnCarritoAsync");
            // Unexpected errors come back as 500 with the exception message as the title.
            return new ComprobanteNoContableEnCarritoDTO { Success = false, Error = new ErrorModelDTO { StatusCode = 500, ErrorTitle = ex.Message } };
        }
    }
}
