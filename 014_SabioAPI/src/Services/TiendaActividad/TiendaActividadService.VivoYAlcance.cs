using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using QuataTia.DTOs;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    public Task<TiendaVivoDTO> VivoAsync(CancellationToken ct = default) =>
        ConBaseAsync<TiendaVivoDTO>(async (db, alias) =>
        {
            // Local time is used throughout. The 30-minute window and "today" both follow the
            // server clock.
            var ahora = DateTime.Now;
            var limite = ahora.AddMinutes(-30);
            var hoy = DateTime.Today;

            // 1. las visitas que siguen abiertas: con actividad en la última media hora
            var abiertas = await db.B2b_Sesiones.AsNoTracking()
                .Where(s => s.Ultimo >= limite)
                .OrderByDescending(s => s.Ultimo)
                .Take(200)
                .ToListAsync(ct);

            // 2. los últimos movimientos, desde ayer
            var ultimos = await db.B2b_Eventos.AsNoTracking()
                .Where(e => e.Fecha >= hoy.AddDays(-1))
                .OrderByDescending(e => e.Numero)
                .Take(60)
                .ToListAsync(ct);

            // Los eventos recientes de las visitas abiertas, para dar a cada una
            // su última acción.
            var numeros = abiertas.Select(s => (int?)s.Numero).ToList();
            // The window starts 5 minutes before the open-visit cutoff, so an open visit's last
            // action can be up to 35 minutes old.
            var desdeRecientes = limite.AddMinutes(-5);
            var recientes = numeros.Count == 0
                ? new List<SabioDbContext.B2b_EventosModel>()
                : await db.B2b_Eventos.AsNoTracking()
                      .Where(e => e.Fecha >= desdeRecientes && numeros.Contains(e.Sesion))
                      .OrderByDescending(e => e.Numero)
                      .Take(Tramo)
                      .ToListAsync(ct);

            // Events are ordered by Numero descending, so First in each group is that session's
            // latest event. Sessions with no event inside Tramo get no last action.
            var ultimas = recientes.GroupBy(e => e.Sesion).Select(g => g.First()).ToList();

            // visitas: las abiertas, más las sesiones de los últimos movimientos
            // que no están entre ellas.
            var visitas = abiertas.ToDictionary(s => s.Numero);
            // Sessions of the recent events that are not open are loaded, so those events can
            // still show their visit data.
            var deLosUltimos = ultimos
                .Where(e => e.Sesion is { } n && !visitas.ContainsKey(n))
                .Select(e => e.Sesion!.Value)
                .Distinct()
                .ToList();
            if (deLosUltimos.Count > 0)
            {
                var extra = await db.B2b_Sesiones.AsNoTracking()
                    .Where(s => deLosUltimos.Contains(s.Numero))
                    .ToListAsync(ct);
                // TryAdd keeps the open-visit entry if a session is somehow already present.
                foreach (var s in extra) visitas.TryAdd(s.Numero, s);
            }
            var filas = await TiendaActividadTextos.EventosAsync(db, ultimas, visitas, ct);
            var ultimasAcciones = filas
                .Where(f => f.Sesion is not null)
                .ToDictionary(f => f.Sesion!.Value, f => f.Descripcion);

            // 3. PEDIDO de hoy, para los totales
            var pedidosHoy = await db.B2b_Eventos.AsNoTracking()
                .Where(e => e.Fecha >= hoy && e.Tipo == "PEDIDO")
                .Select(e => e.Import)
                .ToListAsync(ct);

            return new TiendaVivoDTO
            {
                Ahora = ahora,
                Abiertas = await TiendaActividadTextos.VisitasAsync(db, abiertas, ultimasAcciones, ct),
                Ultimos = await TiendaActividadTextos.EventosAsync(db, ultimos, visitas, ct),

                VisitasHoy = await db.B2b_Sesiones.AsNoTracking()
                    .CountAsync(s => s.Inicio >= hoy, ct),
                PedidosHoy = pedidosHoy.Count,
                ImporteHoy = pedidosHoy.Sum(i => i ?? 0),

                // clientes distintos con carrito hoy; se cuentan, no se bajan
                CarritosHoy = await db.Carrito.AsNoTracking()
                    .Where(c => c.Fecha >= hoy)
                    .Select(c => c.Cliente)
                    .Distinct()
                    .CountAsync(ct),
            };
        }, "lo en vivo de la tienda");

    /// <summary>
    /// Arma el alcance del filtro: las cuentas elegidas y las de los vendedores
    /// elegidos, el tipo de usuario, los dispositivos y los artículos.
    /// </summary>
    async Task FiltrarAsync(SabioDbContext.SabioDbContext db, TiendaFiltrosDTO f, CancellationToken ct)
    {
        // The scope is replaced on every call. A null filter gives an empty filter and returns
        // with no restrictions.
        var a = _alcance = new Alcance { Filtros = f ?? new TiendaFiltrosDTO() };
        if (f is null) return;
        // Non-positive ids are ignored. If only such ids are given, the set is empty and nothing
        // passes the account filter.
        if (f.Cuentas.Count > 0) a.Cuentas = f.Cuentas.Where(c => c > 0).ToHashSet();

        var vendedores = f.Vendedores.Where(v => v > 0).Distinct().ToList();
        if (vendedores.Count > 0)
        {
            var suyas = (await db.Cuentas.AsNoTracking().Where(c => vendedores.Contains(c.Vended))
                .Select(c => c.Numint).ToListAsync(ct)).ToHashSet();
            // When accounts and sales reps are both given, the scope is their intersection. If
            // nothing is shared, the set is empty and every account-bearing row is filtered out.
            a.Cuentas = a.Cuentas is null ? suyas : [.. a.Cuentas.Intersect(suyas)];
        }

        // Any other value, including null, leaves the user type unrestricted. Cliente maps to 1
        // and vendedor maps to 2.
        a.Tipusu = f.Quien?.Trim().ToLowerInvariant() switch { "cliente" => (short)1, "vendedor" => (short)2, _ => null };

        if (f.Dispositivos.Count > 0)
        {
            a.Dispositivos = f.Dispositivos.Select(d => d.Trim().ToUpperInvariant()).ToHashSet();
            // Selecting TEL also lets APP sessions through, so phone covers both.
            if (a.Dispositivos.Contains("TEL")) a.Dispositivos.Add("APP");
        }

        if (f.HayDeArticulos) a.Articulos = await CodigosFiltradosAsync(db, f, ct);
    }

    /// <summary>El TipoOferta del catálogo de la tienda, de su Config (Usecase Catalogo); 2 si no lo trae.</summary>
    static async Task<short> TipoDeOfertaAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var texto = await db.Usecase.AsNoTracking().Where(u => u.Esnodo == true && u.Formul == "Catalogo")
            .Select(u => u.Parame).FirstOrDefaultAsync(ct);
        // A missing Config, a missing key, unparsable text, or a value of zero or less all fall
        // back to 2.
        return short.TryParse(ParametroDeLaTienda(texto, "OfertaValue"), out var v) && v > 0 ? v : (short)2;
    }

    /// <summary>
    /// Aplica el alcance a lo ya bajado: cuentas, tipo de usuario y dispositivo
    /// de la sesión, y los artículos, con los pedidos y el total de cada visita
    /// rehechos sobre ellos. Sin alcance, pasa todo.
    /// </summary>
    async Task<(List<SabioDbContext.B2b_SesionesModel> Visitas, List<Ev> Eventos)> AplicarAsync(SabioDbContext.SabioDbContext db, List<SabioDbContext.B2b_SesionesModel> visitas, List<Ev> eventos, CancellationToken ct)
    {
        var a = _alcance;
        if (!a.Activo) return (visitas, eventos);

        if (a.Cuentas is { } cuentas)
        {
            // Rows with a null Cuenta never pass an account filter.
            visitas = visitas.Where(v => v.Ctacte is { } c && cuentas.Contains(c)).ToList();
            eventos = eventos.Where(e => e.Cuenta is { } c && cuentas.Contains(c)).ToList();
        }
        if (a.Tipusu is not null || a.Dispositivos is not null)
        {
            visitas = visitas.Where(PasaSesion).ToList();
            var pasan = visitas.Select(v => v.Numero).ToHashSet();

            // las sesiones de los eventos que no están entre las visitas se
            // buscan para pasarlas por el mismo filtro
            var conocidas = new HashSet<int>(pasan);
            var numeros = eventos.Where(e => e.Sesion is { } n && !conocidas.Contains(n))
                                 .Select(e => e.Sesion!.Value).Distinct().ToList();
            // Lookups are batched in chunks of Tramo so each Contains list stays bounded.
            foreach (var lote in numeros.Chunk(Tramo))
            {
                var l = lote.ToList();
                var de = await db.B2b_Sesiones.AsNoTracking().Where(s => l.Contains(s.Numero)).ToListAsync(ct);
                foreach (var s in de) if (PasaSesion(s)) pasan.Add(s.Numero);
            }
            // Events with no session are dropped whenever the user type or device filter is
            // active.
            eventos = eventos.Where(e => e.Sesion is { } n && pasan.Contains(n)).ToList();
        }

        var articulos = a.Articulos;
        if (articulos is not null)
        {
            var renglones = await RenglonesAsync(db, eventos.Where(e => e.Tipo == "PEDIDO").Select(e => e.Numint), ct);
            var porPedido = renglones
                .Where(r => articulos.Contains(r.Codart))
                .GroupBy(r => r.Numint)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Importe));

            // los eventos sin codart que no son pedidos quedan sólo si su sesión
            // tocó alguno de los artículos
            var tocadas = new HashSet<int>();
            var alcanzados = new List<Ev>(eventos.Count);
            foreach (var e in eventos)
                if (e.Tipo == "PEDIDO") // su importe, el de sus renglones de esos artículos
                {
                    // Only orders with at least one line of the chosen articles are kept, and
                    // their amount is replaced by the sum of those lines. A failed lookup drops
                    // the order.
                    if (e.Numint is { } nu && porPedido.TryGetValue(nu, out var imp))
                    { alcanzados.Add(e with { Importe = imp }); if (e.Sesion is { } n) tocadas.Add(n); }
                }
                else if (!string.IsNullOrWhiteSpace(e.Codart))
                { if (articulos.Contains(e.Codart.Trim())) { alcanzados.Add(e); if (e.Sesion is { } n) tocadas.Add(n); } }
                else alcanzados.Add(e);
            // A second pass is needed because a session can become touched by an event that comes
            // later in the list. Non-order events without codart are kept only for touched
            // sessions.
            eventos = alcanzados.Where(e => e.Tipo == "PEDIDO" || !string.IsNullOrWhiteSpace(e.Codart)
                                        || e.Sesion is { } n && tocadas.Contains(n)).ToList();

            // las visitas quedan si tocaron los artículos; sus pedidos y su total,
            // los de esos artículos
            var agregado = eventos.Where(e => e.Tipo == "PEDIDO" && e.Sesion is not null)
                                  .GroupBy(e => e.Sesion!.Value)
                                  .ToDictionary(g => g.Key, g => (Pedidos: g.Count(), Total: g.Sum(e => e.Importe ?? 0)));
            // Visits that touched none of the chosen articles are dropped. The survivors have
            // their Pedidos and Total overwritten with the filtered figures, which changes the
            // loaded entities in place.
            visitas = visitas.Where(v => tocadas.Contains(v.Numero)).ToList();
            foreach (var v in visitas)
            {
                // A visit with no matching orders gets the default tuple, so it ends up with
                // Pedidos 0 and Total 0.
                var (p, t) = agregado.GetValueOrDefault(v.Numero);
                // The order count is clamped to short's maximum so the cast cannot wrap to a
                // negative number. For example, 40000 becomes 32767.
                v.Pedidos = (short)Math.Min(p, 32767);
                v.Total = t;
            }
        }

        return (visitas, eventos);

        bool PasaSesion(SabioDbContext.B2b_SesionesModel v) =>
            (a.Tipusu is not { } t || v.Tipusu == t)
            && (a.Dispositivos is null || a.Dispositivos.Contains((v.Dispos ?? "").Trim().ToUpperInvariant()));
    }
};
