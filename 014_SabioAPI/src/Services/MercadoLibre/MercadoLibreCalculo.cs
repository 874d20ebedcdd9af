using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// Calcula, para los artículos de una o más listas de precios, lo que se publica
/// en Mercado Libre.
///
///  - Precio: redondeado hacia arriba al múltiplo de la integración, y si se pide,
///    terminado en un valor fijo.
///  - Stock = disponible entero menos el resguardo, recortado por el porcentaje, el
///    tope y el mínimo de las reglas; o, si el artículo no controla stock, el valor fijo.
///
/// Las cotizaciones se leen sin seguimiento.
/// UI: no —batch server-side (motor de publicación Mercado Libre).
public sealed class MercadoLibreCalculo
{
    private const int Lote = 400;

    private readonly IStockService _stock;
    private readonly IStockReglasService _stockReglas;
    private readonly IPreciosService _precios;

    public MercadoLibreCalculo(IStockService stock, IStockReglasService stockReglas, IPreciosService precios)
    {
        _stock = stock;
        _stockReglas = stockReglas;
        _precios = precios;
    }

    /// <summary>
    /// Rounds up to the next multiple, so the published price is never below the computed one. With
    /// a positive multiple below 1, the price still rounds up to that step.
    /// </summary>
    public static decimal Redondear(decimal valor, decimal multiplo, decimal terminaEn = 0m)
    {
        // A zero or negative multiple means no rounding step: the price is only rounded to cents,
        // with halves going away from zero.
        if (multiplo <= 0m)
        {
            return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        }

        // An ending of zero, or one not smaller than the multiple, cannot be reached inside one
        // step, so it is ignored and the price is a plain multiple. For example, 1234 with
        // multiple 100 gives 1300.
        if (terminaEn <= 0m || terminaEn >= multiplo)
        {
            return Math.Ceiling(valor / multiplo) * multiplo;
        }

        // Example: 1234 with multiple 100 and ending 90 gives ceiling(11.44) = 12, so 1200 + 90 =
        // 1290. A value already ending in 90 stays as it is.
        return Math.Ceiling((valor - terminaEn) / multiplo) * multiplo + terminaEn;
    }

    /// La excepción que aplica: primero la de la marca, después la del subrubro y
    /// por último la del rubro.
    public static MercadoLibreExcepcionDTO? Excepcion(MercadoLibreReglasDTO reglas, short rubro, short subrubro, int marca)
    {
        if (reglas.Excepciones.Count == 0)
        {
            return null;
        }

        // The first match in list order wins within each kind. An exception of another kind, or
        // one whose number matches nothing, is never returned.
        return reglas.Excepciones.FirstOrDefault(e => e.Tipo == "marca" && e.Numero == marca)
            ?? reglas.Excepciones.FirstOrDefault(e => e.Tipo == "subrubro" && e.Numero == subrubro)
            ?? reglas.Excepciones.FirstOrDefault(e => e.Tipo == "rubro" && e.Numero == rubro);
    }

    /// <summary>
    /// A zero result means the item is listed without stock. The result is never negative.
    /// </summary>
    public static int Stock(MercadoLibreReglasDTO reglas, MercadoLibreExcepcionDTO? excepcion, bool sinControl, decimal disponible, int resguardo)
    {
        // An exception that forbids stock wins over every other rule, including the fixed value
        // for items that don't control stock.
        if (excepcion?.SinStock == true)
        {
            return 0;
        }

        if (sinControl)
        {
            // A negative fixed value is clamped to zero.
            return Math.Max(0, reglas.StockSinControl);
        }

        // Fractional stock is dropped before the reserve is taken off. For example, 17.6 available
        // with a reserve of 2 gives 15, and a reserve larger than the stock gives 0.
        var stock = Math.Max(0m, Math.Floor(disponible) - resguardo);

        var porcentaje = reglas.PorcentajeStock;
        // Only a percentage strictly between 0 and 100 applies. Zero, 100 or more, and negative
        // values leave the stock whole. For example, 15 at 50% gives 7.
        if (porcentaje > 0m && porcentaje < 100m)
        {
            stock = Math.Floor(stock * reglas.PorcentajeStock / 100m);
        }

        // The exception's cap replaces the general one only when it is set. A cap of zero or less
        // means no cap.
        var maximo = excepcion?.StockMaximo ?? reglas.StockMaximo;
        if (maximo > 0)
        {
            stock = Math.Min(stock, maximo);
        }

        // Below the minimum, the item is published with zero stock rather than a small amount.
        if (reglas.MinimoParaPublicar > 0 && stock < reglas.MinimoParaPublicar)
        {
            stock = 0m;
        }

        return (int)stock;
    }

    /// <summary>
    /// Lo que se publica de cada artículo pedido: el precio de la lista de las reglas (pasado a la
    /// moneda 1) con su recargo —el propio del artículo, si no el de la excepción, si no el de las
    /// reglas— redondeado; el stock de los depósitos de las reglas, y si el artículo se sincroniza.
    /// </summary>
    public async Task<Dictionary<string, MercadoLibrePublicable>> CalcularAsync(
        SabioDbContext.SabioDbContext db, MercadoLibreReglasDTO reglas, List<string> codigos, CancellationToken ct,
        bool desglose = false)
    {
        var resultado = new Dictionary<string, MercadoLibrePublicable>(StringComparer.OrdinalIgnoreCase);
        var hoy = DateTime.Today;
        var tasas = new Dictionary<short, decimal?>();

        foreach (var lote in codigos.Select(c => c.Trim()).Where(c => c.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase).Chunk(Lote))
        {
            var del = lote.ToList();
            var articulos = await (
                from a in db.Articulos.AsNoTracking()
                where del.Contains(a.Codigo)
                from s in db.Subrubros_Art.AsNoTracking().Where(s => s.Numero == a.Subrub).DefaultIfEmpty()
                from m in db.Modelo.AsNoTracking().Where(m => m.Numero == a.Modelo).DefaultIfEmpty()
                select new { a.Codigo, a.Muestk, a.Subrub, Rubro = (short?)s.Rubro, Marca = m.Marca, a.Moneda, a.Cosrep })
                .ToListAsync(ct);

            var propios = (await db.Articulos_Meli.AsNoTracking()
                    .Where(m => del.Contains(m.Codart))
                    .Select(m => new { m.Codart, m.Poruti, m.Sync_Stop })
                    .ToListAsync(ct))
                .GroupBy(m => m.Codart.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var lista = new Dictionary<string, decimal>(reglas.Lista is short numeroLista
                ? await _precios.ObtenerPreciosListaVigentesAsync(db, del, numeroLista, DateTime.Now)
                : new Dictionary<string, decimal>(), StringComparer.OrdinalIgnoreCase);

            // Sin depósitos en las reglas no hay nada disponible.
            var fisico = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var comprometido = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            if (reglas.Depositos.Count > 0)
            {
                foreach (var f in await _stock.QueryStockFisicoDepositos(db, reglas.Depositos, del).ToListAsync(ct))
                    fisico[f.Codart.Trim()] = fisico.GetValueOrDefault(f.Codart.Trim()) + f.Cantidad;
                if (reglas.DescontarComprometido)
                    foreach (var c in await _stockReglas.QueryStockComprometidoDepositos(db, reglas.Depositos, del).ToListAsync(ct))
                        comprometido[c.Codart.Trim()] = comprometido.GetValueOrDefault(c.Codart.Trim()) + c.Cantidad;
            }

            foreach (var a in articulos)
            {
                var codigo = a.Codigo.Trim();
                var sinControl = a.Muestk != true;
                var excepcion = Excepcion(reglas, a.Rubro ?? 0, a.Subrub, a.Marca ?? 0);
                var propio = propios.GetValueOrDefault(codigo);
                var recargo = propio?.Poruti is decimal p && p != 0m ? p : excepcion?.Recargo ?? reglas.Recargo;

                decimal? antes = lista.TryGetValue(codigo, out var enLista) && enLista > 0m ? enLista : null;
                if (antes.HasValue && a.Moneda > 1)
                {
                    if (!tasas.TryGetValue(a.Moneda, out var tasa))
                        tasas[a.Moneda] = tasa = await TasaAsync(db, a.Moneda, hoy, ct);
                    antes = tasa is decimal t ? antes * t : null;
                }
                decimal? precio = antes is decimal b ? Redondear(b * (1m + recargo / 100m), reglas.Redondeo, reglas.TerminaEn) : null;

                var f = fisico.GetValueOrDefault(codigo);
                var c = comprometido.GetValueOrDefault(codigo);
                var resguardo = excepcion?.Resguardo ?? reglas.Resguardo;
                var stock = Stock(reglas, excepcion, sinControl, f - c, resguardo);

                MercadoLibreDesgloseDTO? detalle = desglose
                    ? new MercadoLibreDesgloseDTO
                    {
                        Origen = reglas.Lista is short l ? $"lista {l}" : string.Empty,
                        Excepcion = excepcion?.Nombre,
                        Base = antes,
                        Recargo = recargo,
                        AntesDelRecargo = antes,
                        Precio = precio,
                        Fisico = f,
                        Comprometido = c,
                        Resguardo = resguardo,
                        Stock = stock,
                        SinControlDeStock = sinControl,
                        Costo = a.Cosrep,
                    }
                    : null;
                resultado[codigo] = new MercadoLibrePublicable(precio, stock, propio?.Sync_Stop == true, detalle);
            }
        }
        return resultado;
    }

    /// La cotización vigente de la moneda contra la moneda 1: la directa si hay, y si
    /// no, la inversa de la que está cargada al revés.
    private static async Task<decimal?> TasaAsync(SabioDbContext.SabioDbContext db, short moneda, DateTime hoy, CancellationToken ct)
    {
        var directa = await db.Cotizaciones
            .AsNoTracking()
            .Where(c => c.Moneda == moneda && c.Respec == 1 && c.Fecha <= hoy)
            .OrderByDescending(c => c.Fecha)
            .Select(c => (decimal?)c.Tasa)
            .FirstOrDefaultAsync(ct);

        // A missing rate and a zero or negative rate are both skipped, which also keeps the
        // inverse below from dividing by zero.
        if (directa > 0m)
        {
            return directa;
        }

        // If currency 1 is quoted against this currency, its rate is inverted. For example, a
        // stored rate of 0.5 becomes 2.
        var inversa = await db.Cotizaciones
            .AsNoTracking()
            .Where(c => c.Moneda == 1 && c.Respec == moneda && c.Fecha <= hoy)
            .OrderByDescending(c => c.Fecha)
            .Select(c => (decimal?)c.Tasa)
            .FirstOrDefaultAsync(ct);

        return inversa > 0m ? 1m / inversa : null;
    }
}
