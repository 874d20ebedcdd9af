using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>Convierte la actividad de <c>sabio.b2b_sesiones</c> en datos para tomar decisiones. No mueve nada del almacén.</summary>
public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    /// <summary>
    /// Cada día, del primero al último, con lo que pasó ese día. Los días sin movimiento quedan en cero.
    /// </summary>
    /// <remarks>
    /// Faltando un día la gráfica quedaría sin barra y se acortaría. Los pedidos se reparten entre vendedor
    /// y cliente según el <c>Tipusu</c> de la sesión que los levantó; un pedido sin sesión de vendedor cuenta
    /// como del cliente.
    /// </remarks>
    private static List<TiendaDiaDTO> Dias(Periodo p, List<B2b_SesionesModel> visitas, List<Ev> eventos)
    {
        // sesión → quién fue.
        var tipoDeVisita = visitas.ToDictionary(v => v.Numero, v => v.Tipusu);

        // Days are keyed by Date so that every event on the same calendar day falls in the same
        // bucket, whatever its time.
        var visitasPorDia = visitas.GroupBy(v => v.Inicio.Date).ToDictionary(g => g.Key, g => g.Count());
        var pedidosPorDia = eventos.Where(e => e.Tipo == "PEDIDO").GroupBy(e => e.Fecha.Date).ToDictionary(g => g.Key, g => g.ToList());
        var busquedasPorDia = eventos.Where(e => e.Tipo == "BUSQUEDA").GroupBy(e => e.Fecha.Date).ToDictionary(g => g.Key, g => g.Count());

        var salida = new List<TiendaDiaDTO>(p.Dias);
        // Walks every calendar day from Desde to Hasta inclusive, so the list has one entry per
        // day even when the dictionaries have no key for it.
        for (var d = p.Desde; d <= p.Hasta; d = d.AddDays(1))
        {
            // A day with no orders gets an empty list, so the count, the amount and the split
            // below all come out as zero instead of failing.
            var lospedidos = pedidosPorDia.GetValueOrDefault(d) ?? [];
            salida.Add(new TiendaDiaDTO
            {
                Fecha = d,
                Visitas = visitasPorDia.GetValueOrDefault(d),
                Pedidos = lospedidos.Count,
                Importe = lospedidos.Sum(e => e.Importe ?? 0),
                PedidosVendedor = lospedidos.Count(e => e.Sesion is { } s && tipoDeVisita.GetValueOrDefault(s) == 2),
                PedidosCliente = lospedidos.Count(e => e.Sesion is not { } s || tipoDeVisita.GetValueOrDefault(s) != 2),
                Busquedas = busquedasPorDia.GetValueOrDefault(d),
            });
        }
        return salida;
    }

    /// <summary>De dónde llegaron: el trozo del campo Origen antes de los dos puntos. Vacío = directo.</summary>
    private static string Origen(string? origen)
    {
        // Null, empty or blank all count as a direct visit.
        if (string.IsNullOrWhiteSpace(origen)) return "directo";
        var t = origen.Trim().ToLowerInvariant();
        var dos = t.IndexOf(':');
        // Only a colon after the first character splits the value. "google:cpc" gives "google",
        // while ":x" has its colon at 0 and is kept whole.
        return dos > 0 ? t[..dos] : t;
    }

    public Task<TiendaResumenDTO> ResumenAsync(
        DateTime? desde, DateTime? hasta, TiendaFiltrosDTO? filtros = null, CancellationToken ct = default) =>
        ConBaseAsync(async (db, alias) =>
        {
            // Filters are applied before any query, so both periods are read under the same
            // filters.
            await FiltrarAsync(db, filtros, ct);

            var p = Rango(desde, hasta);

            var (visitas, eventos) = await AplicarAsync(
                db, await VisitasDelPeriodoAsync(db, p, ct), await EventosDelPeriodoAsync(db, p, TiposDeNegocio, ct), ct);

            // El periodo contra el que se compara es del mismo tamaño que el actual.
            var anterior = p.Anterior;
            // The previous period only brings orders, searches and failures, so its figures cover
            // those and nothing else.
            var (visitasAnt, eventosAnt) = await AplicarAsync(
                db, await VisitasDelPeriodoAsync(db, anterior, ct),
                await EventosDelPeriodoAsync(db, anterior, ConArticulos(["PEDIDO", "BUSQUEDA", "FALLIDO"]), ct), ct);

            var r = new TiendaResumenDTO
            {
                Desde = p.Desde,
                Hasta = p.Hasta,
                Actual = Kpis(visitas, eventos),
                Anterior = Kpis(visitasAnt, eventosAnt),
                Dias = Dias(p, visitas, eventos),
                DiasAnterior = Dias(anterior, visitasAnt, eventosAnt),
                Embudo = new TiendaEmbudoDTO
                {
                    Visitas = visitas.Count,
                    Buscaron = visitas.Count(v => v.Busque > 0),
                    VieronFicha = visitas.Count(v => v.Vistos > 0),
                    Agregaron = visitas.Count(v => v.Agrega > 0),
                    // Visitas en las que se pidió algo.
                    Pidieron = visitas.Count(v => v.Pedidos > 0),
                },
            };

            // --- por hora y día de la semana (zona local) ---
            var calor = Enumerable.Range(0, 7).Select(_ => new int[24]).ToArray();
            foreach (var v in visitas)
            {
                // DayOfWeek counts Sunday as 0; adding 6 and taking modulo 7 makes Monday row 0
                // and Sunday row 6, e.g. Sunday (0+6)%7 = 6, Monday (1+6)%7 = 0.
                var fila = ((int)v.Inicio.DayOfWeek + 6) % 7;   // la semana empieza el lunes
                calor[fila][v.Inicio.Hour]++;
            }
            // Seven rows of 24 counters, one per hour, with the hour taken from Inicio as stored.
            r.Calor = calor.Select(f => f.ToList()).ToList();

            // --- repartos ---
            r.Dispositivos = visitas
                .GroupBy(v => string.IsNullOrWhiteSpace(v.Dispos) ? "PC" : v.Dispos.Trim())
                .Select(g => new TiendaPorcionDTO { Clave = g.Key, Visitas = g.Count(), Pedidos = g.Sum(v => v.Pedidos), Importe = g.Sum(v => v.Total) })
                .OrderByDescending(x => x.Visitas).ToList();

            r.Origenes = visitas
                .GroupBy(v => Origen(v.Origen))
                .Select(g => new TiendaPorcionDTO { Clave = g.Key, Visitas = g.Count(), Pedidos = g.Sum(v => v.Pedidos), Importe = g.Sum(v => v.Total) })
                .OrderByDescending(x => x.Visitas).ToList();

            r.QuienPide =
            [
                Porcion("cliente", visitas.Where(v => v.Tipusu == 1).ToList()),
                Porcion("vendedor", visitas.Where(v => v.Tipusu == 2).ToList()),
            ];

            // --- qué pide y qué no ---
            var renglones = await RenglonesAsync(db, eventos.Where(e => e.Tipo == "PEDIDO").Select(e => e.Numint), ct);
            // Article ranking uses only the lines that pass FiltrarRenglones.
            var renglonesEnTienda = FiltrarRenglones(renglones);
            var articulos = await ArticulosDeAsync(db, eventos, renglonesEnTienda, ct);

            r.TopArticulos = articulos.OrderByDescending(a => a.Pedidos).ThenByDescending(a => a.Agregados)
                .ThenByDescending(a => a.Fichas).Take(8).ToList();

            var busquedas = Busquedas(eventos);
            r.TopBusquedas = busquedas.OrderByDescending(b => b.Veces).Take(8).ToList();

            // Quién está en la tienda AHORA: sesiones con actividad en los últimos 30 minutos.
            var ahora = DateTime.Now;
            // This count reads every session, whatever the period and filters, and compares Ultimo
            // with the local clock.
            r.EnLaTienda = await db.B2b_Sesiones.AsNoTracking().CountAsync(s => s.Ultimo >= ahora.AddMinutes(-30), ct);

            // --- para mirar ---
            r.ParaMirar = await ParaMirarAsync(db, p, eventos, eventosAnt, busquedas, articulos, ct);

            return r;
        }, "el resumen de la tienda");

    /// <summary>
    /// Lo que conviene mirar del período, en sus secciones: los pedidos que no se pudieron
    /// confirmar (Aviso), los que no pudieron entrar (NoEntran), las cuentas que entraron y no
    /// miraron nada (EntranNoMiran), las que armaron carrito y no pidieron (SinPedido) y lo que
    /// subió contra el período anterior (Pico). Cinco a lo sumo por sección.
    /// </summary>
    private static async Task<List<TiendaAvisoDTO>> ParaMirarAsync(SabioDbContext.SabioDbContext db, Periodo p, List<Ev> eventos,
        List<Ev> eventosAnt, List<TiendaBusquedaFilaDTO> busquedas, List<TiendaArticuloFilaDTO> articulos, CancellationToken ct)
    {
        var salida = new List<TiendaAvisoDTO>();
        var sinMirar = (await db.B2b_Sesiones.AsNoTracking()
                .Where(s => s.Inicio >= p.Desde && s.Inicio < p.Fin && s.Ctacte != null && s.Vistos == 0 && s.Busque == 0 && s.Agrega == 0)
                .Select(s => s.Ctacte!.Value).ToListAsync(ct))
            .GroupBy(c => c).Where(g => g.Count() >= 2).OrderByDescending(g => g.Count()).Take(5).ToList();
        var sinPedido = eventos.Where(e => e.Cuenta is not null).GroupBy(e => e.Cuenta!.Value)
            .Where(g => g.Any(e => e.Tipo == "AGREGA") && !g.Any(e => e.Tipo == "PEDIDO"))
            .OrderByDescending(g => g.Count(e => e.Tipo == "AGREGA")).Take(5).ToList();
        var rechazos = eventos.Where(e => e.Tipo == "RECHAZO").OrderByDescending(e => e.Fecha).Take(5).ToList();
        var cuentas = await TiendaActividadTextos.CuentasAsync(db,
            sinMirar.Select(g => (int?)g.Key).Concat(sinPedido.Select(g => (int?)g.Key)).Concat(rechazos.Select(e => e.Cuenta)), ct);
        string Nombre(int? c) => c is int n ? cuentas.GetValueOrDefault(n)?.Nombre ?? $"Cuenta {n}" : "Sin cuenta";

        salida.AddRange(rechazos.Select(e => new TiendaAvisoDTO
        {
            Seccion = "Aviso", Tipo = "rechazo", Nivel = "error", Cuenta = e.Cuenta,
            Titulo = $"{Nombre(e.Cuenta)} no pudo confirmar el pedido",
            Detalle = string.IsNullOrWhiteSpace(e.Texto) ? e.Fecha.ToString("dd/MM HH:mm") : $"{e.Texto!.Trim()} ({e.Fecha:dd/MM HH:mm})"
        }));
        salida.AddRange(eventos.Where(e => e.Tipo == "FALLIDO" && !string.IsNullOrWhiteSpace(e.Texto))
            .GroupBy(e => e.Texto!.Trim(), StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Take(5)
            .Select(g => new TiendaAvisoDTO
            {
                Seccion = "NoEntran", Tipo = "fallido", Nivel = g.Count() >= 3 ? "error" : "aviso", Clave = g.Key,
                Titulo = $"No pudo entrar como «{g.Key}»", Detalle = g.Count() == 1 ? "Un intento." : $"{g.Count()} intentos."
            }));
        salida.AddRange(sinMirar.Select(g => new TiendaAvisoDTO
        {
            Seccion = "EntranNoMiran", Tipo = "sin-mirar", Nivel = "info", Cuenta = g.Key,
            Titulo = $"{Nombre(g.Key)} entra y no mira", Detalle = $"{g.Count()} visitas sin buscar, mirar ni agregar nada."
        }));
        salida.AddRange(sinPedido.Select(g => new TiendaAvisoDTO
        {
            Seccion = "SinPedido", Tipo = "carrito", Nivel = "aviso", Cuenta = g.Key,
            Titulo = $"{Nombre(g.Key)} agregó y no pidió", Detalle = $"{g.Count(e => e.Tipo == "AGREGA")} artículos agregados en el período, sin pedido."
        }));
        int pedidos = eventos.Count(e => e.Tipo == "PEDIDO"), antes = eventosAnt.Count(e => e.Tipo == "PEDIDO");
        if (antes > 0 && pedidos >= 2 * antes)
            salida.Add(new TiendaAvisoDTO { Seccion = "Pico", Tipo = "pedidos", Nivel = "info", Titulo = "Los pedidos subieron", Detalle = $"{pedidos} contra {antes} del período anterior." });
        int sinResultado = busquedas.Sum(b => b.SinResultado), sinResultadoAntes = eventosAnt.Count(e => e.Tipo == "BUSQUEDA" && (e.Resultado ?? 0) == 0);
        if (sinResultadoAntes > 0 && sinResultado >= 2 * sinResultadoAntes)
            salida.Add(new TiendaAvisoDTO { Seccion = "Pico", Tipo = "busquedas", Nivel = "aviso", Titulo = "Subieron las búsquedas sin resultado", Detalle = $"{sinResultado} contra {sinResultadoAntes} del período anterior." });
        return salida;
    }

    /// <summary>Visitas, pedidos e importe de un grupo de sesiones.</summary>
    private static TiendaPorcionDTO Porcion(string clave, List<B2b_SesionesModel> visitas) =>
        new TiendaPorcionDTO
        {
            Clave = clave,
            Visitas = visitas.Count,
            Pedidos = visitas.Sum(v => v.Pedidos),
            Importe = visitas.Sum(v => v.Total),
        };

    /// <summary>Valor de un campo en el JSON de <c>datos</c>. Nulo si el evento no lo trae: <c>datos</c> es libre.</summary>
    private static string? DatoTexto(string? datos, string campo)
    {
        if (string.IsNullOrWhiteSpace(datos)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(datos);
            // Returns a value only when the root is an object and the field holds a string. A
            // number or nested object under that name also gives null.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(campo, out var v)
                   && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Text that is not valid JSON is treated like a missing field rather than stopping the
            // summary.
            return null;
        }
    }

}
