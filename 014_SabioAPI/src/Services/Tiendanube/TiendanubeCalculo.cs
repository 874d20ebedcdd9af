using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tiendanube;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services.Tiendanube;

/// Calcula, para los artículos pedidos, lo que se publica en Tiendanube con las reglas de la conexión.
///
///  - Precio: el de la lista vigente, redondeado hacia arriba al múltiplo de las reglas.
///  - Promocional: con ofertas activadas, el de la oferta vigente si queda debajo del precio; vence con ella.
///  - Stock por ubicación: físico menos comprometido de sus depósitos, menos lo reservado por ventas de la
///    tienda (en la primera ubicación) y el resguardo; nunca negativo. Sin control de stock va sin número.
public sealed class TiendanubeCalculo
{
    private readonly IStockService _stock;
    private readonly IStockReglasService _stockReglas;
    private readonly IPreciosService _precios;

    public TiendanubeCalculo(IStockService stock, IStockReglasService stockReglas, IPreciosService precios)
    {
        _stock = stock;
        _stockReglas = stockReglas;
        _precios = precios;
    }

    /// Redondeo hacia arriba al múltiplo; sin múltiplo, a centavos.
    public static decimal Redondear(decimal valor, decimal multiplo)
        => multiplo <= 0m ? Math.Round(valor, 2, MidpointRounding.AwayFromZero) : Math.Ceiling(valor / multiplo) * multiplo;

    /// Lo que publica una ubicación: entero, menos resguardo, nunca negativo.
    public static int Publica(decimal fisico, decimal comprometido, decimal reservado, int resguardo)
        => (int)Math.Max(0m, Math.Floor(fisico - comprometido - reservado) - resguardo);

    /// Precio promocional: solo una oferta que baja el precio.
    public static decimal? Promocional(decimal? precio, decimal? oferta)
        => precio is > 0m && oferta is > 0m && oferta < precio ? oferta : null;

    public async Task<Dictionary<string, TiendanubePublicable>> CalcularAsync(
        SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, List<string> codigos, CancellationToken ct,
        bool desglose = false, Dictionary<string, decimal>? reservados = null)
    {
        var resultado = new Dictionary<string, TiendanubePublicable>(StringComparer.OrdinalIgnoreCase);
        if (codigos.Count == 0) return resultado;
        DateTime ahora = DateTime.Now;

        var articulos = await db.Articulos.AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Muestk, a.Poruti })
            .ToListAsync(ct);

        Dictionary<string, decimal> lista = reglas.Lista is short l
            ? await _precios.ObtenerPreciosListaVigentesAsync(db, codigos, l, ahora)
            : new Dictionary<string, decimal>();
        lista = new Dictionary<string, decimal>(lista, StringComparer.OrdinalIgnoreCase);

        var ofertas = reglas.Ofertas ? await OfertasVigentesAsync(db, codigos, ahora, ct) : new();

        var fisico = new Dictionary<string, Dictionary<string, decimal>>();
        var comprometido = new Dictionary<string, Dictionary<string, decimal>>();
        foreach (TiendanubeUbicacionReglaDTO u in reglas.Ubicaciones.Where(u => u.Depositos.Count > 0))
        {
            fisico[u.Id ?? string.Empty] = (await _stock.QueryStockFisicoDepositos(db, u.Depositos, codigos).ToListAsync(ct))
                .GroupBy(s => s.Codart.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(s => s.Cantidad), StringComparer.OrdinalIgnoreCase);
            comprometido[u.Id ?? string.Empty] = (await _stockReglas.QueryStockComprometidoDepositos(db, u.Depositos, codigos).ToListAsync(ct))
                .GroupBy(s => s.Codart.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(s => s.Cantidad), StringComparer.OrdinalIgnoreCase);
        }

        foreach (var a in articulos)
        {
            string codigo = a.Codigo.Trim();
            bool sinControl = a.Muestk != true;
            decimal? precio = lista.TryGetValue(codigo, out decimal p) && p > 0m ? Redondear(p, reglas.Redondeo) : null;
            (decimal Costo, DateTime? Hasta)? oferta = ofertas.TryGetValue(codigo, out var o) ? o : null;
            decimal? promocional = oferta is { } of ? Promocional(precio, Redondear(of.Costo * (1m + (a.Poruti ?? 0m) / 100m), reglas.Redondeo)) : null;
            DateTime? vence = promocional.HasValue ? oferta?.Hasta : null;

            var porUbicacion = new Dictionary<string, int?>();
            var piezas = new List<TiendanubeDesgloseStockDTO>();
            decimal pendiente = reservados?.GetValueOrDefault(codigo) ?? 0m;
            foreach (TiendanubeUbicacionReglaDTO u in reglas.Ubicaciones)
            {
                string id = u.Id ?? string.Empty;
                decimal f = fisico.GetValueOrDefault(id)?.GetValueOrDefault(codigo) ?? 0m;
                decimal c = comprometido.GetValueOrDefault(id)?.GetValueOrDefault(codigo) ?? 0m;
                decimal r = pendiente;
                pendiente = 0m;
                int? publica = sinControl ? null : Publica(f, c, r, u.Resguardo);
                porUbicacion[id] = publica;
                piezas.Add(new TiendanubeDesgloseStockDTO { Fisico = f, Comprometido = c, Resguardo = u.Resguardo, ReservadoTienda = r, Publica = publica, Ubicacion = u.Nombre, Depositos = string.Join(", ", u.Depositos) });
            }

            TiendanubeDesgloseDTO? detalle = desglose
                ? new TiendanubeDesgloseDTO { Neto = p, Redondeo = reglas.Redondeo, Precio = precio, Promocional = promocional, OfertaVence = vence, SinControlDeStock = sinControl, Stock = piezas }
                : null;
            resultado[codigo] = new TiendanubePublicable(precio, promocional, vence, porUbicacion, detalle);
        }
        return resultado;
    }

    /// Los momentos, después de <paramref name="desde"/>, en que una oferta empieza o termina.
    public static async Task<List<DateTime>> CambiosDeOfertasAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, DateTime desde, CancellationToken ct)
    {
        if (!reglas.Ofertas) return [];
        var ofertas = await db.Oferta.AsNoTracking()
            .Where(o => o.Desde > desde || o.Hasta > desde)
            .Select(o => new { o.Desde, o.Hasta })
            .ToListAsync(ct);
        return ofertas.SelectMany(o => new[] { o.Desde, o.Hasta?.Date.AddDays(1) })
            .Where(d => d > desde).Select(d => d!.Value).Distinct().OrderBy(d => d).ToList();
    }

    /// El costo de la oferta vigente de cada artículo (la de número más alto) y hasta cuándo vale.
    private static async Task<Dictionary<string, (decimal Costo, DateTime? Hasta)>> OfertasVigentesAsync(
        SabioDbContext.SabioDbContext db, List<string> codigos, DateTime ahora, CancellationToken ct)
    {
        DateTime hoy = ahora.Date;
        var filas = await (
            from d in db.Detoferta.AsNoTracking()
            join o in db.Oferta.AsNoTracking() on d.Numofe equals o.Numero
            where codigos.Contains(d.Codart!) && o.Desde <= hoy && o.Hasta >= hoy && d.Cosrep != null
            orderby o.Numero descending
            select new { d.Codart, d.Cosrep, o.Hasta }).ToListAsync(ct);
        var resultado = new Dictionary<string, (decimal, DateTime?)>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in filas)
            resultado.TryAdd(f.Codart!.Trim(), (f.Cosrep!.Value, f.Hasta?.Date.AddDays(1)));
        return resultado;
    }
}
