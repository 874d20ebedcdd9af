using System.Reflection;
using System.Threading.Channels;
using Comunes;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SabioAPI.Interfaces;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

// ESCRIBE el registro de la tienda. Los web services apenas ponen un renglón en la cola
// (TiendaActividadCola); de acá sale, por empresa y de a lotes:
//   – la parte de las VISITAS (B2B_SESIONES)
//   – la parte de los EVENTOS (B2B_EVENTOS)
// Después de grabar, avisa a las pantallas "En vivo" y a los destinos de avisos, y una vez
// por día borra lo que pasó el plazo configurado.
public sealed class TiendaActividadEscritor : BackgroundService
{
    private TiendaActividadCola _cola;

    private ISabioDbContextFactory _dbFactory;

    private IServiceScopeFactory _scopes;

    private TiendaActividadEnVivo _enVivo;

    private TiendaActividadAvisos _avisos;

    private TiendaActividadAjustes _ajustes;

    private const int MaxLote = 500;

    private readonly Dictionary<string, Dictionary<string, VisitaViva>>
        _visitas = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, DateTime>
        _limpieza = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, DateTime>
        _sinTablas = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string GeneradorEventos =
        typeof(B2b_EventosModel).GetCustomAttribute<SabioPkGeneratorAttribute>()?.Name
        ?? "GEN_B2B_EVENTOS";

    public TiendaActividadEscritor(
        TiendaActividadCola cola,
        ISabioDbContextFactory dbFactory,
        IServiceScopeFactory scopes,
        TiendaActividadEnVivo enVivo,
        TiendaActividadAvisos avisos,
        TiendaActividadAjustes ajustes)
    {
        _cola = cola;
        _dbFactory = dbFactory;
        _scopes = scopes;
        _enVivo = enVivo;
        _avisos = avisos;
        _ajustes = ajustes;
    }

    // ─── el ciclo: vacía la cola de a tandas chicas y las escribe por empresa ─────

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ChannelReader<TiendaPendiente> lector = _cola.Lector;

        try
        {
            while (true)
            {
                // Junta hasta MaxLote pendientes ya listos, sin esperar: si hay más, otra vuelta.
                List<TiendaPendiente> lote = new List<TiendaPendiente>();
                TiendaPendiente pend;
                // TryRead never waits, so the batch only takes what is already queued. A batch may
                // be empty after a wake-up, and then no group is written.
                while (lote.Count < MaxLote && lector.TryRead(out pend))
                    lote.Add(pend);

                // ¿Por qué por empresa? Porque son bases separadas: cada una tiene su contexto.
                foreach (IGrouping<string, TiendaPendiente> grupo in lote.GroupBy(
                             (TiendaPendiente p) => p.Alias, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        await EscribirAsync(grupo.Key, grupo.ToList(), stoppingToken);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex) when (FaltanTablas(ex))
                    {
                        // La base no tiene el registro todavía: se frena esta empresa una hora.
                        _sinTablas[grupo.Key] = DateTime.Now.AddHours(1);
                        MyLogger.logger.Warning(
                            "Tienda: la base de {Alias} no tiene B2B_SESIONES/B2B_EVENTOS " +
                            "(o sus generadores); el registro se frena una hora", grupo.Key);
                    }
                    catch (Exception ex)
                    {
                        // No se vuelve a encolar: se sigue con los que vienen.
                        MyLogger.logger.Error(ex,
                            "Tienda: no se pudieron grabar {Cantidad} eventos de {Alias}",
                            grupo.Count(), grupo.Key);
                    }
                }

                // The loop waits here only after draining. It returns when the channel is
                // completed, and a cancellation during the wait goes to the outer catch.
                if (!await lector.WaitToReadAsync(stoppingToken))
                    return;
            }
        }
        catch (OperationCanceledException)
        {
            // Apagado limpio: lo pendiente se va con el proceso.
        }
    }

    // ─── el trabajo de una empresa: clasificar, grabar y avisar ───────────────────

    private async Task EscribirAsync(string alias, List<TiendaPendiente> lote,
        CancellationToken ct)
    {
        // Una empresa sin tablas de registro queda en espera hasta el reintento.
        if (_sinTablas.TryGetValue(alias, out DateTime reintento)
            && DateTime.Now < reintento)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

        // Los ajustes: cuentas e IPs excluidas y si se registran los vendedores.
        TiendaAjustesDTO aj = await _ajustes.LeerAsync(db, alias, ct);
        HashSet<int> cuentasExcluidas = aj.CuentasExcluidas.ToHashSet();
        HashSet<string> ipsExcluidas =
            aj.IpsExcluidas.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A null account or a null IP is never excluded. Sellers (TipoUsuario 2) pass only when
        // RegistrarVendedores is set.
        List<TiendaPendiente> incluidos = lote
            .Where(p => p.Cuenta == null || !cuentasExcluidas.Contains(p.Cuenta!.Value))
            .Where(p => p.Ip == null || !ipsExcluidas.Contains(p.Ip))
            .Where(p => aj.RegistrarVendedores || p.TipoUsuario != 2)
            .ToList();
        // If nothing survives the filters, no scope is created and no cleanup or notice happens
        // for this batch.
        if (incluidos.Count == 0)
            return;

        using IServiceScope escritura = _scopes.CreateScope();
        // The sequence service comes from its own scope, because this worker is a singleton and
        // cannot hold scoped services.
        IPkSequenceService pk = escritura.ServiceProvider.GetRequiredService<IPkSequenceService>();

        Dictionary<string, VisitaViva> abiertas;
        if (!_visitas.TryGetValue(alias, out abiertas))
            abiertas = _visitas[alias] = new Dictionary<string, VisitaViva>();

        // Expired visits are pruned before the batch is classified, so an entry removed here will
        // not be continued from memory.
        PodarVencidas(abiertas);

        Dictionary<int, B2b_SesionesModel> tocadas = new Dictionary<int, B2b_SesionesModel>();
        List<B2b_EventosModel> eventos = new List<B2b_EventosModel>(incluidos.Count);
        int visitasNuevas = 0;
        foreach (TiendaPendiente p in incluidos) {
            B2b_SesionesModel? visita = null;
            if (!p.SinVisita) {
                (visita, bool creada) = await VisitaAsync(db, pk, abiertas, tocadas, p, ct);
                if (creada) {
                    visitasNuevas++;
                }

                Contar(visita, p);
            }

            eventos.Add(new B2b_EventosModel {
                Sesion = visita?.Numero,
                Fecha = p.Fecha,
                Tipo = p.Evento.Tipo.Length > 12 ? p.Evento.Tipo.Substring(0, 12) : p.Evento.Tipo,
                Ctacte = p.Cuenta,
                Codart = TiendaActividadRegistro.Limpiar(p.Evento.Codart, 20),
                Cantid = p.Evento.Cantidad,
                Import = p.Evento.Importe,
                Numint = p.Evento.Numint,
                Texto = TiendaActividadRegistro.Limpiar(p.Evento.Texto, 200),
                Result = p.Evento.Resultado,
                Datos = TiendaActividadRegistro.Limpiar(p.Evento.Datos, 1000)
            });
        }

        // One contiguous block of event numbers is reserved for the whole batch, so a batch of 40
        // starting at 1000 gets numbers 1000 to 1039 with a single generator call instead of
        // forty.
        long numeroEvento = await pk.ReservarBloqueLargoAsync(db, GeneradorEventos, eventos.Count, ct);
        for (int i = 0; i < eventos.Count; i++) {
            eventos[i].Numero = numeroEvento + (long) i;
        }

        db.B2b_Eventos.AddRange(eventos);
        // New visits are added in VisitaAsync, and visits that are continued are tracked by this
        // context. This single save therefore writes the events, the new visits and the updated
        // counters together.
        await db.SaveChangesAsync(ct);
        foreach (B2b_SesionesModel sesion in tocadas.Values) {
            // This refresh runs only after the save succeeds. Every key that points to a visit it
            // touched gets that visit's latest Ultimo, so the 30-minute window is measured from
            // what was really stored.
            foreach (string clave in abiertas
                         .Where((KeyValuePair<string, VisitaViva> kv) => kv.Value.Numero == sesion.Numero)
                         .Select((KeyValuePair<string, VisitaViva> kv) => kv.Key).ToList()) {
                abiertas[clave] = new VisitaViva(sesion.Numero, sesion.Ultimo);
            }
        }

        List<ValueTuple<string, string>> otras = await _avisos.DestinosAsync(db, alias, ct);
        if (_enVivo.HayPantallas(alias) || otras.Count > 0) {
            await PublicarAsync(db, alias, eventos, tocadas, otras, ct);
        }

        // Cleanup runs at most once a day per company, and only in a pass that opened a new visit.
        // A company with no new visits never triggers it.
        if (visitasNuevas > 0 && (!_limpieza.TryGetValue(alias, out DateTime vista) ||
                                  vista != DateTime.Today)) {
            _limpieza[alias] = DateTime.Today;
            await LimpiarAsync(db, alias, aj, ct);
        }
    }

    // ─── las visitas: decidir si ESTE evento abre una nueva o sigue una de antes ──

    // Sigue la visita abierta de la misma persona y navegador si tuvo movimiento en los
    // últimos 30 minutos: primero en memoria y, si no se la conoce, en la base. Si no hay,
    // abre una nueva con su vendedor (el propio, o el de la cuenta).
    private static async Task<(B2b_SesionesModel visita, bool creada)> VisitaAsync(
        SabioDbContext.SabioDbContext db, IPkSequenceService pk, Dictionary<string, VisitaViva> abiertas,
        Dictionary<int, B2b_SesionesModel> tocadas, TiendaPendiente p, CancellationToken ct)
    {
        // The key combines user type, user and browser. A null user or null browser still forms a
        // key, for example "1||" when both are null.
        string clave = $"{p.TipoUsuario}|{p.Usuario}|{p.Navegador}";
        // The 30-minute window is measured from the event's own time, not from the current time.
        DateTime limite = p.Fecha.AddMinutes(-30);

        // AbreVisita forces a new visit even when an open one exists for the same key.
        if (!p.AbreVisita)
        {
            if (abiertas.TryGetValue(clave, out VisitaViva? viva) && viva.Ultimo >= limite)
            {
                if (tocadas.TryGetValue(viva.Numero, out B2b_SesionesModel? como_tocada))
                    return (como_tocada, false);

                B2b_SesionesModel? de_base = await db.B2b_Sesiones
                    .FirstOrDefaultAsync(s => s.Numero == viva.Numero, ct);
                if (de_base is not null)
                {
                    tocadas[de_base.Numero] = de_base;
                    return (de_base, false);
                }
            }
            else if (!abiertas.ContainsKey(clave))
            {
                // No se la conoce en memoria (p. ej. tras reiniciar): se busca en la base.
                short tipo = p.TipoUsuario;
                // A null user is searched as user 0, while the new visit stores Usuari as null.
                // Such visits are therefore only continued from memory.
                int usuario = p.Usuario.GetValueOrDefault();
                string? navegador = p.Navegador;
                IQueryable<B2b_SesionesModel> consulta = db.B2b_Sesiones
                    .Where(s => s.Tipusu == tipo && s.Usuari == usuario && s.Ultimo >= limite);
                // A null browser is matched with IS NULL, because an equality test against null
                // would find no rows.
                consulta = navegador == null
                    ? consulta.Where(s => s.Navega == null)
                    : consulta.Where(s => s.Navega == navegador);
                B2b_SesionesModel? previa = await consulta
                    .OrderByDescending(s => s.Numero)
                    .FirstOrDefaultAsync(ct);
                if (previa is not null)
                {
                    abiertas[clave] = new VisitaViva(previa.Numero, previa.Ultimo);
                    tocadas[previa.Numero] = previa;
                    return (previa, false);
                }
            }
        }

        short? vendedor;
        // A seller's own user number becomes the seller; otherwise the account's seller is used,
        // and a value of 0 or below counts as none.
        if (p.TipoUsuario == 2 && p.Usuario is int propio) {
            vendedor = (short) propio;
        } else {
            vendedor = null;
        }

        if (!vendedor.HasValue && p.Cuenta is int cuenta)
        {
            short? deCuenta = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Numint == cuenta)
                .Select(c => c.Vended)
                .FirstOrDefaultAsync(ct);
            vendedor = deCuenta > 0 ? deCuenta : null;
        }

        // Visita nueva: desde cero.
        B2b_SesionesModel visita = new() {
            Numero = await pk.GetNextAsync<B2b_SesionesModel>(db, ct),
            Inicio = p.Fecha,
            Ultimo = p.Fecha,
            Tipusu = p.TipoUsuario,
            Usuari = p.Usuario,
            Ctacte = p.Cuenta,
            Vended = vendedor,
            Dispos = p.Dispositivo,
            Navega = p.Navegador,
            Ip = TiendaActividadRegistro.Limpiar(p.Ip, 45),
            Origen = p.Origen
        };
        db.B2b_Sesiones.Add(visita);

        // Registering the visit in both dictionaries lets later events in the same batch reuse it
        // without another query.
        abiertas[clave] = new VisitaViva(visita.Numero, visita.Ultimo);
        tocadas[visita.Numero] = visita;
        return (visita, true);
    }

    // ─── contar el evento dentro de su visita ─────────────────────────────────────

    private static void Contar(B2b_SesionesModel v, TiendaPendiente p)
    {
        // Ultimo only moves forward, so an event that arrives late does not pull it back.
        if (p.Fecha > v.Ultimo)
            v.Ultimo = p.Fecha;
        v.Ctacte ??= p.Cuenta;
        v.Origen ??= p.Origen;
        // A device of "APP" always wins. Any other device only fills an empty field.
        if (p.Dispositivo == "APP" || v.Dispos is null)
            v.Dispos = p.Dispositivo ?? v.Dispos;

        switch (p.Evento.Tipo)
        {
            case "PANTALLA":
                v.Pantal = Mas(v.Pantal);
                break;
            case "BUSQUEDA":
            case "FILTRO":
                v.Busque = Mas(v.Busque);
                break;
            case "FICHA":
                v.Vistos = Mas(v.Vistos);
                break;
            case "AGREGA":
                v.Agrega = Mas(v.Agrega);
                break;
            case "PEDIDO":
                v.Pedidos = Mas(v.Pedidos);
                // Only PEDIDO adds to Total, and a null amount counts as zero. Other event types
                // leave the visit unchanged here.
                v.Total += p.Evento.Importe ?? 0m;
                break;
        }
    }

    // Suma uno sin pasarse del techo de un short.
    private static short Mas(short valor)
        => valor < short.MaxValue ? (short)(valor + 1) : valor;

    // ─── podar las visitas ya vencidas, para que el diccionario no crezca sin fin ─

    private static void PodarVencidas(Dictionary<string, VisitaViva> abiertas)
    {
        // Pruning starts only at 200 entries. Below that, expired visits stay in memory and still
        // block the database lookup for their key.
        if (abiertas.Count < 200)
            return;
        // This cutoff uses the current time, unlike the event-time window in VisitaAsync.
        DateTime limite = DateTime.Now.AddMinutes(-30);
        foreach (string clave in abiertas.Where(
                     (KeyValuePair<string, VisitaViva> kv) => kv.Value.Ultimo < limite
                 ).Select(
                     (KeyValuePair<string, VisitaViva> kv) => kv.Key
                 ).ToList())
            abiertas.Remove(clave);
    }

    // ─── "En vivo": avisar a las pantallas con los eventos hechos ya grabados ─────

    // Arma las filas de los eventos y de sus visitas y las manda a las pantallas y a los
    // otros destinos de avisos. Un fallo acá no deshace lo grabado.
    private async Task PublicarAsync(SabioDbContext.SabioDbContext db, string alias,
        List<B2b_EventosModel> eventos, Dictionary<int, B2b_SesionesModel> visitas,
        List<ValueTuple<string, string>> otras, CancellationToken ct)
    {
        // Any failure while notifying is only logged, because the events were already saved.
        try
        {
            List<TiendaEventoFilaDTO> filas =
                await TiendaActividadTextos.EventosAsync(db, eventos, visitas, ct);

            // La descripción de cada visita es la del último de sus eventos en el lote.
            Dictionary<int, string> descripciones = filas
                .Where((TiendaEventoFilaDTO f) => f.Sesion.HasValue)
                .GroupBy((TiendaEventoFilaDTO f) => f.Sesion!.Value)
                .ToDictionary(
                    (IGrouping<int, TiendaEventoFilaDTO> g) => g.Key,
                    (IGrouping<int, TiendaEventoFilaDTO> g) => g.Last().Descripcion);
            List<TiendaVisitaFilaDTO> visitasFilas =
                await TiendaActividadTextos.VisitasAsync(db, visitas.Values.ToList(), descripciones, ct);
            Dictionary<int, TiendaVisitaFilaDTO> porVisita = visitasFilas
                .ToDictionary((TiendaVisitaFilaDTO v) => v.Numero);

            DateTime ahora = DateTime.Now;
            // Every item carries the same timestamp, so all receivers see one send time for the
            // batch.
            List<TiendaStreamDTO> ítems = filas
                .Select(delegate(TiendaEventoFilaDTO f)
                {
                    TiendaStreamDTO obj = new TiendaStreamDTO {
                        Tipo = "evento",
                        Evento = f
                    };
                    obj.Visita = f.Sesion is int num && porVisita.TryGetValue(num, out TiendaVisitaFilaDTO? visita)
                        ? visita
                        : null;
                    obj.Ahora = ahora;
                    return obj;
                })
                .ToList();

            _enVivo.Publicar(alias, ítems);
            _avisos.Mandar(alias, otras, ítems);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Tienda: no se pudo avisar en vivo lo nuevo de {Alias}", alias);
        }
    }

    // ─── la limpieza diaria de lo que se excedió del plazo ────────────────────────

    private static async Task LimpiarAsync(SabioDbContext.SabioDbContext db, string alias,
        TiendaAjustesDTO aj, CancellationToken ct)
    {
        try
        {
            // A setting of 6 months on 15 March deletes records dated before 15 September. Events
            // are cut by Fecha and visits by Inicio.
            DateTime limiteEventos = DateTime.Today.AddMonths(-aj.MesesEventos);
            DateTime limiteVisitas = DateTime.Today.AddMonths(-aj.MesesVisitas);

            // These deletes run directly in the database and are not part of the earlier save.
            await db.B2b_Eventos
                .Where(e => e.Fecha < limiteEventos)
                .ExecuteDeleteAsync(ct);
            await db.B2b_Sesiones
                .Where(s => s.Inicio < limiteVisitas)
                .ExecuteDeleteAsync(ct);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex,
                "Tienda: no se pudo limpiar el registro viejo de {Alias}; se reintenta mañana", alias);
        }
    }

    // ¿El error dice que faltan las tablas del registro (B2B_EVENTOS/B2B_SESIONES) o sus
    // generadores? Mensajes de tabla o generador desconocido, y en Postgres 42P01 o
    // "does not exist" sobre un objeto B2B_.
    private static bool FaltanTablas(Exception ex)
    {
        // The full ToString includes inner exceptions, so a provider error wrapped by EF Core
        // still matches.
        string texto = ex.ToString();
        return texto.Contains("Table unknown", StringComparison.OrdinalIgnoreCase)
               || (texto.Contains("Generator", StringComparison.OrdinalIgnoreCase)
                   && texto.Contains("not found", StringComparison.OrdinalIgnoreCase))
               || texto.Contains("42P01", StringComparison.Ordinal)
               || (texto.Contains("B2B_", StringComparison.OrdinalIgnoreCase)
                   && texto.Contains("does not exist", StringComparison.OrdinalIgnoreCase));
    }

    private sealed record VisitaViva(int Numero, DateTime Ultimo);
}
