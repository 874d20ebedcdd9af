using System.Collections.Concurrent;
using System.Threading.Channels;
using SabioAPI.Services.BuhoV2;
using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Services.BuhoV2;

/// <summary>Implementación del estado de los equipos Búho en vivo.</summary>
public sealed class BuhoEquiposEnVivo : SabioAPI.Interfaces.BuhoV2.IBuhoEquiposEnVivo
{
    public BuhoEquiposEnVivo(IConfiguracionEmpresasService empresas, Diagnostics.EventosEnLogs eventos)
    {
        _configuracion = empresas;
        _eventos = eventos;
        // The comparer ignores case. Clave already lowercases, so two aliases differing only in
        // case land on the same entry.
        _empresas = new ConcurrentDictionary<string, Empresa>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Espera para juntar varios cambios seguidos en un solo anuncio.</summary>
    private static readonly TimeSpan Agrupar = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan EntreRecargas = TimeSpan.FromSeconds(5);

    private IConfiguracionEmpresasService _configuracion;
    private Diagnostics.EventosEnLogs _eventos;

    /// <summary>Niveles de batería que, al cruzarlos hacia abajo sin cargar, se anotan en los logs.</summary>
    private static readonly int[] BateriaBaja = { 10, 20 };

    /// <summary>Cuántos eventos recientes se guardan por empresa.</summary>
    private const int MaxEventos = 100;

    /// <summary>Corte de señal a partir del cual se avisa cuando vuelve a conectarse.</summary>
    private static readonly TimeSpan CorteParaAvisar = TimeSpan.FromMinutes(2);

    private readonly ConcurrentDictionary<string, Empresa> _empresas;

    // ---------------------------------------------------------------------
    // Estado de cada empresa en memoria
    // ---------------------------------------------------------------------

    /// <summary>Estado en memoria de una empresa.</summary>
    private sealed class Empresa
    {
        /// <summary>1 mientras haya una recarga anunciada en camino, 0 si no.</summary>
        public int RecargaPendiente;

        /// <summary>Marca UTC de la última recarga anunciada para todos; controla el ritmo entre una y otra.</summary>
        public long UltimaRecarga;

        /// <summary>Foto de cada equipo, por su id en Sabio.</summary>
        public readonly ConcurrentDictionary<string, Equipo> Equipos = new();

        /// <summary>Quienes miran la pantalla de equipos en directo: un canal por cada una.</summary>
        public readonly ConcurrentDictionary<Guid, Channel<EquiposStreamBuhoDTO>> Pantallas = new();

        /// <summary>Últimos eventos, para quien abra la pantalla después.</summary>
        public readonly ConcurrentQueue<EventoEquipoBuhoDTO> Eventos = new();

        /// <summary>Los operarios ya conocidos: para saber quién es un usuario sin volver a Sabio.</summary>
        public readonly ConcurrentDictionary<short, string> Operarios = new();

        /// <summary>Equipos reubicados mientras este proceso corría: para no volver a corregir.</summary>
        public readonly ConcurrentDictionary<string, byte> Unidos = new();
    }

    /// <summary>Parte aparte: lo que cada login está haciendo, y cuándo empezó.</summary>
    private sealed class Equipo
    {
        public Equipo(string id) => Dato = new EquipoVivoBuhoDTO { Id = id };

        /// <summary>Cerrojo de la foto y de las listas del equipo.</summary>
        public readonly object Cerrojo = new();

        /// <summary>La foto que se publica.</summary>
        public readonly EquipoVivoBuhoDTO Dato;

        /// <summary>Conexiones abiertas del equipo; al llegar a cero queda desconectado.</summary>
        public int Conexiones;

        /// <summary>Anuncio ya en camino: así caben varios cambios seguidos en uno solo.</summary>
        public bool PublicacionPendiente;

        /// <summary>Muestras de batería recientes (momento y porcentaje), para ver a qué ritmo baja.</summary>
        public readonly List<(DateTime Momento, int Porcentaje)> Bateria = new();

        /// <summary>Líneas del pedido abierto: número de línea de despacho → orden, lugar y artículo.</summary>
        public readonly Dictionary<int, (int Orden, string Donde, string Detalle)> Lineas = new();

        /// <summary>Líneas ya leídas del pedido abierto.</summary>
        public readonly HashSet<int> Hechas = new();
    }

    private Empresa De(string alias)
        => _empresas.GetOrAdd(Clave(alias), _ => new Empresa());

    private Equipo? Buscar(string alias, string id)
    {
        if (!_empresas.TryGetValue(Clave(alias), out var empresa) || !empresa.Equipos.TryGetValue(id, out var eq))
            return null;
        return eq;
    }

    /// <summary>
    /// Clave de la empresa: los alias que apuntan a la misma base comparten estado.
    /// </summary>
    private string Clave(string alias)
    {
        var limpio = alias.Trim().ToLowerInvariant();
        var config = _configuracion.ObtenerConfigPorAlias(limpio);
        if (config is null || string.IsNullOrWhiteSpace(config.Database)) return limpio;
        // Aliases with the same engine, server, port and database share one state. An alias
        // without a configured database keys on its trimmed, lowercased text.
        return $"{config.Motor}|{config.Server.Trim().ToLowerInvariant()}|{config.Port}|{config.Database.Trim().ToLowerInvariant()}";
    }

    public void Tocar(string alias, BuhoEquipoCabecera c, short usuario)
    {
        var empresa = De(alias);

        // Si el login cambió de nombre, el anterior desapareció de Sabio: fuera fila.
        if (c.Antes is not null) empresa.Equipos.TryRemove(c.Antes, out _);

        // A heartbeat is the only call that creates a device. The other entry points return when
        // the id is not yet known.
        var eq = empresa.Equipos.GetOrAdd(c.Id, id => new Equipo(id));

        var ahora = BuhoEquiposTextos.Ahora;

        bool cambio;
        int? bajaAntes = null;
        lock (eq.Cerrojo)
        {
            var e = eq.Dato;

            // Un cambio visible se anuncia al momento; un latido sin novedades se agrupa.
            cambio = e.UltimoContacto is null || e.Nombre != c.Nombre
                || (usuario > 0 && e.Usuario != usuario)
                || (c.Cola is { } cc && cc != e.Cola) || (c.Red is not null && c.Red != e.Red);

            // The first contact of a new day resets the active-since time and the day's cuts. Cuts
            // from earlier days are not kept.
            if (e.ActivoDesde is not { Date: var dia } || dia != ahora.Date)
            {
                e.ActivoDesde = ahora;
                e.Cortes.Clear();
                cambio = true;
            }
            e.Nombre = c.Nombre;
            e.Modelo = c.Modelo ?? e.Modelo;
            e.Version = c.Version ?? e.Version;
            e.So = c.So ?? e.So;
            e.Lector = c.Lector ?? e.Lector;
            if (c.Cargando is { } cz && cz != e.Cargando)
            {
                // Las muestras de otro estado de carga no sirven para el ritmo.
                eq.Bateria.Clear();
                e.Cargando = cz;
                cambio = true;
            }

            if (c.Bateria is { } b)
            {
                var bateria = b;
                var ultima = eq.Bateria.Count > 0 ? eq.Bateria[^1] : default;
                // A sample is stored only when the percentage changes or 5 minutes have passed
                // since the last one. This keeps the list short while still spacing the samples in
                // time.
                if (eq.Bateria.Count == 0 || ultima.Porcentaje != bateria || ahora - ultima.Momento > TimeSpan.FromMinutes(5))
                    eq.Bateria.Add((ahora, bateria));
                // Samples older than 2 hours are dropped. RitmoBateria only looks at the last 90
                // minutes.
                eq.Bateria.RemoveAll(m => ahora - m.Momento > TimeSpan.FromHours(2));

                // Battery changes are announced at once only when they cross a 5 % step. Going
                // from 23 to 21 stays in step 4 and waits for grouping; going from 21 to 19
                // announces.
                cambio |= e.Bateria is { } bAntes && bAntes / 5 != bateria / 5;
                if (e.Cargando != true)
                {
                    // Thresholds are checked in array order, and FirstOrDefault gives 0 when none
                    // applies. A single drop from 25 to 8 logs 10. A level already at or below a
                    // threshold does not log it again.
                    var aviso = BateriaBaja.FirstOrDefault(u => bateria <= u && (e.Bateria is not { } antes || antes > u));
                    if (aviso > 0) bajaAntes = aviso;
                }
                e.Bateria = bateria;
                e.BateriaPorHora = e.Cargando == true ? null : RitmoBateria(eq.Bateria, ahora);
            }
            e.Red = c.Red ?? e.Red;
            e.Senal = c.Senal ?? e.Senal;
            e.Cola = c.Cola ?? e.Cola;

            if (usuario > 0)
            {
                e.Usuario = usuario;
                // The operator name comes only from names already remembered. An unknown user
                // keeps the previous name.
                e.Operario = empresa.Operarios.GetValueOrDefault(usuario) ?? e.Operario;
            }
            e.UltimoContacto = ahora;
        }

        // Publishing and logging happen outside the lock. Publicar takes the same lock itself.
        Publicar(empresa, eq, cambio);

        if (bajaAntes is { } nivel)
            AnotarEnLogs(alias, usuario, $"El equipo {c.Nombre} de Búho bajó a {c.Bateria} % de batería.", "bateria", c.Bateria);
    }

    /// <summary>
    /// Anota en los logs de la empresa si alguien escucha el grupo de equipos;
    /// sin usuario, la anotación va como del sistema.
    /// </summary>
    private void AnotarEnLogs(string alias, short usuario, string texto, string? pktext, int? pknume = null)
    {
        if (!_eventos.Escuchan(alias, "BUHOEQUIPO")) return;

        if (usuario > 0) _eventos.Anotar(alias, usuario, "BUHOEQUIPO", texto, pktext, pknume);
        else _eventos.AnotarDelSistema(alias, "BUHOEQUIPO", texto, pktext, pknume);
    }

    /// <summary>
    /// Cuánto baja de batería por hora en los últimos 90 minutos. `null` con menos
    /// de dos muestras, con menos de 20 minutos entre la primera y la última, o si no bajó.
    /// </summary>
    private static double? RitmoBateria(List<(DateTime Momento, int Porcentaje)> muestras, DateTime ahora)
    {
        // The list is assumed to be in time order, as Tocar appends it. The first and last entries
        // are the oldest and newest.
        var tanda = muestras.Where(m => ahora - m.Momento <= TimeSpan.FromMinutes(90)).ToList();
        if (tanda.Count < 2) return null;

        var horas = (tanda[^1].Momento - tanda[0].Momento).TotalHours;
        var baja = tanda[0].Porcentaje - tanda[^1].Porcentaje;

        // Fewer than 20 minutes between samples, or no drop, gives null. Going from 80 to 74 over
        // 30 minutes gives 6 / 0.5 = 12.0 per hour.
        return horas < 1d / 3 || baja <= 0 ? null : Math.Round(baja / horas, 1);
    }

    public void Pantalla(string alias, string id, EstadoEquipoBuhoRequest estado)
    {
        var empresa = De(alias);
        if (!empresa.Equipos.TryGetValue(id, out var eq)) return;

        var ahora = BuhoEquiposTextos.Ahora;
        var pantalla = (estado.Pantalla ?? string.Empty).Trim().ToLowerInvariant();
        // Screen names are trimmed, lowercased and cut to 30 characters.
        if (pantalla.Length > 30) pantalla = pantalla[..30];

        lock (eq.Cerrojo)
        {
            var e = eq.Dato;
            e.Pantalla = pantalla.Length == 0 ? null : pantalla;
            // Background is derived from the screen name. Desconectar uses it to choose the cut
            // type.
            e.EnSegundoPlano = pantalla == "segundo-plano";
            e.Sugerida = string.IsNullOrWhiteSpace(estado.Sugerida) ? null : estado.Sugerida.Trim();

            // La tarea de un pedido lleva mucho más que el nombre de la pantalla.
            // Si vuelve una ya abierta no se borra lo acumulado.
            switch (pantalla)
            {
                case "pedido":
                    if (estado.Pedido is not { } numint) break;
                    // The same order coming back keeps what it has gathered. A different number,
                    // or no current order, starts over.
                    if (e.Tarea is { Tipo: "pedido" } previa && previa.Pedido == numint) break;
                    eq.Lineas.Clear();
                    eq.Hechas.Clear();
                    e.Tarea = new TareaEquipoBuhoDTO { Tipo = "pedido", Pedido = numint, Desde = ahora };
                    break;

                case "reposicion" or "conteo" or "pickeo":
                    var referencia = string.IsNullOrWhiteSpace(estado.Referencia) ? null : estado.Referencia.Trim();
                    var t = e.Tarea;
                    // The task continues when the type matches and the references do not
                    // contradict each other. A missing reference on either side counts as a match.
                    if (t is not null && t.Tipo == pantalla && (referencia is null || t.Referencia is null || t.Referencia == referencia))
                    {
                        t.Referencia = referencia ?? t.Referencia;
                        t.Detalle = estado.Detalle ?? t.Detalle;
                        t.Hechas = estado.Hechos ?? t.Hechas;
                        t.Total = estado.Total ?? t.Total;
                        // Only a positive done count marks a new action.
                        if (estado.Hechos is > 0) t.UltimaAccion = ahora;
                        break;
                    }
                    e.Tarea = new TareaEquipoBuhoDTO
                    {
                        Tipo = pantalla, Referencia = referencia, Detalle = estado.Detalle,
                        Hechas = estado.Hechos ?? 0, Total = estado.Total ?? 0, Desde = ahora
                    };
                    break;

                case "segundo-plano" or "":
                    break;

                // Otra pantalla: la tarea de stock quedó atrás; la de un pedido sigue.
                default:
                    // A move to any other screen drops a stock task but keeps an order task.
                    if (e.Tarea is { } otra && otra.Tipo != "pedido") e.Tarea = null;
                    break;
            }
        }

        Publicar(empresa, eq, true);
    }

    public void PedidoAbierto(string alias, string id, PedidoDetalleBuhoDTO pedido)
    {
        var empresa = De(alias);
        if (!empresa.Equipos.TryGetValue(id, out var eq)) return;

        var ahora = BuhoEquiposTextos.Ahora;
        lock (eq.Cerrojo)
        {
            // La tarea previa del mismo pedido conserva sus tiempos.
            var previa = eq.Dato.Tarea is { Tipo: "pedido" } t && t.Pedido == pedido.Numint ? t : null;
            eq.Lineas.Clear();
            eq.Hechas.Clear();
            foreach (var linea in pedido.Lineas)
            {
                eq.Lineas[linea.Numint] = (linea.Orden, PosicionDe(linea), string.IsNullOrWhiteSpace(linea.Descri)
                    ? linea.Codigo.Trim() : linea.Descri.Trim());
                // Lines whose state is between 2 and 4 inclusive count as already read.
                if (linea.Estado is >= 2 and <= 4)
                    eq.Hechas.Add(linea.Numint);
            }
            eq.Dato.Tarea = new TareaEquipoBuhoDTO
            {
                Tipo = "pedido",
                Pedido = pedido.Numint,
                Numero = (pedido.Compro.Trim() + " " + pedido.Nrocom).Trim(),
                Cliente = pedido.Cliente,
                Total = pedido.Lineas.Count,
                Hechas = eq.Hechas.Count,
                // El reloj de lo hecho no se rearma por abrir el detalle.
                Desde = previa?.Desde ?? ahora,
                UltimaAccion = previa?.UltimaAccion,
                UltimaPosicion = previa?.UltimaPosicion,
                ProximaPosicion = Proxima(eq)
            };
        }
        Publicar(empresa, eq, true);
    }

    /// <summary>Dónde está la línea: el código de ubicación en el depósito o, si no, su nombre.</summary>
    private static string? PosicionDe(LineaPedidoBuhoDTO l)
        => !string.IsNullOrWhiteSpace(l.UbicacionCodigo) ? l.UbicacionCodigo.Trim()
         : !string.IsNullOrWhiteSpace(l.UbicacionNombre) ? l.UbicacionNombre.Trim() : null;

    /// <summary>La ubicación de la primera línea sin leer, por orden del pedido.</summary>
    private static string? Proxima(Equipo eq)
        => eq.Lineas.Where(l => !eq.Hechas.Contains(l.Key))
                    .OrderBy(l => l.Value.Orden)
                    .Select(l => l.Value.Donde)
                    .FirstOrDefault();

    public (string? Donde, string? Detalle) Linea(string alias, string id, int pedido, int linea)
    {
        var empresa = De(alias);
        if (!empresa.Equipos.TryGetValue(id, out var eq)) return (null, null);

        (string? Donde, string? Detalle) dicho = (null, null);
        var ahora = BuhoEquiposTextos.Ahora;
        lock (eq.Cerrojo)
        {
            var dato = eq.Dato;
            // A read for a different order, or with no order task, starts a new order task. Line
            // data from the previous order is discarded.
            if (dato.Tarea is not { Tipo: "pedido" } t || t.Pedido != pedido)
            {
                eq.Lineas.Clear();
                eq.Hechas.Clear();
                t = new TareaEquipoBuhoDTO { Tipo = "pedido", Pedido = pedido, Desde = ahora };
                dato.Tarea = t;
            }
            var nueva = eq.Hechas.Add(linea);
            // Sin el detalle del pedido, cuenta las lecturas sin repetirlas.
            t.Hechas = eq.Lineas.Count > 0 ? eq.Hechas.Count : t.Hechas + (nueva ? 1 : 0);
            t.UltimaAccion = ahora;
            if (eq.Lineas.TryGetValue(linea, out var info))
            {
                t.UltimaPosicion = info.Donde;
                dicho = (info.Donde, info.Detalle);
            }
            t.ProximaPosicion = Proxima(eq);
        }
        Publicar(empresa, eq, true);
        return dicho;
    }

    public void TerminarTarea(string alias, string id, string? tipo, int? pedido = null)
    {
        var empresa = De(alias);
        if (!empresa.Equipos.TryGetValue(id, out var eq)) return;
        lock (eq.Cerrojo)
        {
            // A type or order given by the caller must match the current task, or nothing is done.
            // Null means any.
            if (eq.Dato.Tarea is not { } t || (tipo is not null && t.Tipo != tipo)
                || (pedido is not null && t.Pedido != pedido)) return;
            eq.Dato.Tarea = null;
            eq.Lineas.Clear();
            eq.Hechas.Clear();
        }
        Publicar(empresa, eq, true);
    }

    public void TareaStock(string alias, string id, string tipo, string? referencia, string? detalle)
    {
        var empresa = De(alias);
        if (!empresa.Equipos.TryGetValue(id, out var eq)) return;

        lock (eq.Cerrojo)
        {
            var e = eq.Dato;
            if (e.Tarea is { } t && t.Tipo == tipo)
            {
                t.Referencia = referencia ?? t.Referencia;
                t.Detalle = detalle ?? t.Detalle;
            }
            else
            {
                e.Tarea = new TareaEquipoBuhoDTO
                {
                    Tipo = tipo, Referencia = referencia, Detalle = detalle,
                    Desde = BuhoEquiposTextos.Ahora
                };
            }
        }

        Publicar(empresa, eq, true);
    }

    public TareaEquipoBuhoDTO? TareaActual(string alias, string id)
    {
        var eq = Buscar(alias, id);
        if (eq is null) return null;
        lock (eq.Cerrojo) return Copia(eq.Dato.Tarea);
    }

    public void AjustarInicio(string alias, string id, int pedido, DateTime desde)
    {
        var eq = Buscar(alias, id);
        if (eq is null) return;
        lock (eq.Cerrojo)
        {
            // The start time can only move earlier, and only for the same order.
            if (eq.Dato.Tarea is { Tipo: "pedido" } t && t.Pedido == pedido && desde < t.Desde) t.Desde = desde;
        }
    }

    public void AjustarActivoDesde(string alias, string id, DateTime desde)
    {
        var eq = Buscar(alias, id);
        if (eq is null) return;
        lock (eq.Cerrojo)
        {
            // The active-since time only moves earlier within the same day.
            if (eq.Dato.ActivoDesde is { } cuando && cuando.Date == desde.Date && desde < cuando)
                eq.Dato.ActivoDesde = desde;
        }
    }

    public void Conectar(string alias, string id)
    {
        var empresa = De(alias);
        if (!empresa.Equipos.TryGetValue(id, out var eq)) return;
        var ahora = BuhoEquiposTextos.Ahora;

        EventoEquipoBuhoDTO? aviso = null;
        lock (eq.Cerrojo)
        {
            // Each open connection is counted. The device goes offline only when the last one
            // closes.
            eq.Conexiones++;
            var e = eq.Dato;
            e.Conectado = true;
            e.DesconectadoDesde = null;
            e.EnSegundoPlano = false;
            e.UltimoContacto = ahora;

            // Cerrar el corte que estaba abierto: si fue largo y sin señal, se avisa.
            if (e.Cortes.LastOrDefault(c => c.Hasta is null) is { } corte)
            {
                corte.Hasta = ahora;
                // Only a no-signal cut of at least CorteParaAvisar (2 minutes) raises an event and
                // a log line. A background cut never does.
                if (corte.Tipo == "sin-senal" && ahora - corte.Desde >= CorteParaAvisar)
                    aviso = new EventoEquipoBuhoDTO
                    {
                        Momento = ahora, EquipoId = id, Equipo = e.Nombre, Operario = e.Operario,
                        Tipo = "conexion", Texto = "Volvió la señal después de " + BuhoEquiposTextos.Duracion((ahora - corte.Desde).TotalSeconds)
                    };
            }
        }

        Publicar(empresa, eq, true);
        // The event and the log are sent after the lock is released.
        if (aviso is null) return;
        Evento(alias, aviso);
        AnotarEnLogs(alias, eq.Dato.Usuario ?? 0,
            $"El equipo {aviso.Equipo} de Búho{(string.IsNullOrWhiteSpace(aviso.Operario) ? string.Empty : " (" + aviso.Operario + ")")}: {aviso.Texto}.", "senal");
    }

    public void Desconectar(string alias, string id)
    {
        var empresa = De(alias);
        if (!empresa.Equipos.TryGetValue(id, out var eq)) return;
        var ahora = BuhoEquiposTextos.Ahora;
        EquipoVivoBuhoDTO dato;

        lock (eq.Cerrojo)
        {
            // The count is clamped at zero, so an extra disconnect does not leave it negative.
            eq.Conexiones = Math.Max(0, eq.Conexiones - 1);
            // Other connections are still open, so the device stays online and no cut is opened.
            if (eq.Conexiones > 0) return;

            dato = eq.Dato;
            dato.Conectado = false;
            dato.DesconectadoDesde = ahora;
            // Abrir un corte si no hay uno abierto, con su motivo: app en segundo plano o sin señal.
            if (dato.Cortes.All(c => c.Hasta is not null))
                dato.Cortes.Add(new TramoBuhoDTO { Desde = ahora, Tipo = dato.EnSegundoPlano ? "fuera" : "sin-senal" });
        }

        Publicar(empresa, eq, true);
        AnotarEnLogs(alias, eq.Dato.Usuario ?? 0, $"El equipo {eq.Dato.Nombre} de Búho se desconectó ({(eq.Dato.EnSegundoPlano ? "la app quedó en segundo plano" : "sin señal")}).", "desconectado");
    }

    /// <summary>
    /// Pasa lista: un equipo que figura conectado y no dio señales en <see cref="SinContacto"/> se da por
    /// desconectado (se fue sin cerrar la conexión).
    /// </summary>
    public void Vigilar(string alias)
    {
        var ahora = BuhoEquiposTextos.Ahora;
        foreach (var eq in De(alias).Equipos.Values)
        {
            lock (eq.Cerrojo)
            {
                if (eq.Conexiones == 0 || eq.Dato.UltimoContacto is not { } ultimo || ahora - ultimo <= SinContacto) continue;
                eq.Conexiones = 1; // Desconectar cierra la última
            }
            Desconectar(alias, eq.Dato.Id);
        }
    }

    private static readonly TimeSpan SinContacto = TimeSpan.FromSeconds(50);

    public DateTime? UltimoContacto(string alias, string id)
    {
        var eq = Buscar(alias, id);
        if (eq is null) return null;
        lock (eq.Cerrojo) return eq.Dato.UltimoContacto;
    }

    public void Evento(string alias, EventoEquipoBuhoDTO evento)
    {
        var empresa = De(alias);
        empresa.Eventos.Enqueue(evento);
        // The queue is trimmed to the last MaxEventos entries. Concurrent callers may briefly
        // leave it slightly over the limit.
        while (empresa.Eventos.Count > MaxEventos && empresa.Eventos.TryDequeue(out _)) { }

        Escribir(empresa, new EquiposStreamBuhoDTO { Tipo = "evento", Ahora = BuhoEquiposTextos.Ahora, Evento = evento });
    }

    public void Recargar(string alias)
    {
        var empresa = De(alias);
        // Nobody is watching, so there is nothing to reload. Exchange lets only the first caller
        // schedule a reload. Later calls return until the delayed task clears the flag.
        if (empresa.Pantallas.IsEmpty || Interlocked.Exchange(ref empresa.RecargaPendiente, 1) == 1)
            return;

        // Entre una recarga y la siguiente pasa al menos EntreRecargas; los pedidos
        // que llegan mientras tanto se juntan en una sola.
        var desde = DateTime.UtcNow - new DateTime(Interlocked.Read(ref empresa.UltimaRecarga), DateTimeKind.Utc);
        var espera = desde < EntreRecargas ? EntreRecargas - desde : Agrupar;

        // The wait is never shorter than Agrupar. If the last reload went out 2 s ago, the wait is
        // the remaining 3 s of EntreRecargas. If it went out 10 s ago, the wait is Agrupar's 1.5
        // s.
        Task.Delay(espera < Agrupar ? Agrupar : espera).ContinueWith(_ =>
        {
            // The new timestamp is stored before the pending flag is cleared. A request that gets
            // in right after the flag clears then measures its spacing from this reload.
            Interlocked.Exchange(ref empresa.UltimaRecarga, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref empresa.RecargaPendiente, 0);
            Escribir(empresa, new EquiposStreamBuhoDTO { Tipo = "recargar", Ahora = BuhoEquiposTextos.Ahora });
        }, TaskScheduler.Default);
    }

    public EquipoVivoBuhoDTO? Vivo(string alias, string id)
    {
        var eq = Buscar(alias, id);
        if (eq is null) return null;
        lock (eq.Cerrojo) return Copia(eq.Dato);
    }
    public List<EquipoVivoBuhoDTO> Todos(string alias)
    {
        // Read-only lookups do not create company state for an unknown alias. An unknown alias
        // returns empty.
        if (!_empresas.TryGetValue(Clave(alias), out var empresa)) return new();

        var lista = new List<EquipoVivoBuhoDTO>();
        foreach (var eq in empresa.Equipos.Values)
            lock (eq.Cerrojo) lista.Add(Copia(eq.Dato));
        return lista;
    }

    /// <summary>
    /// This returns true only the first time a given old id is recorded for the company, during
    /// this process.
    /// </summary>
    public bool AnotarUnion(string alias, string antes)
        => De(alias).Unidos.TryAdd(antes, 0);

    public void Quitar(string alias, string id)
    {
        if (_empresas.TryGetValue(Clave(alias), out var empresa)) empresa.Equipos.TryRemove(id, out _);
    }
    public List<EventoEquipoBuhoDTO> Ultimos(string alias)
    {
        if (!_empresas.TryGetValue(Clave(alias), out var empresa)) return new();
        // Newest events come first.
        return empresa.Eventos.Reverse().ToList();
    }
    public string? Operario(string alias, short usuario)
    {
        return _empresas.TryGetValue(Clave(alias), out var empresa) ? empresa.Operarios.GetValueOrDefault(usuario) : null;
    }

    public void RecordarOperario(string alias, short usuario, string nombre)
    {
        var empresa = De(alias);
        empresa.Operarios[usuario] = nombre;

        // Devices already showing this user get the new name right away.
        foreach (var eq in empresa.Equipos.Values)
            lock (eq.Cerrojo)
                if (eq.Dato.Usuario == usuario) eq.Dato.Operario = nombre;
    }
    public (Guid Id, ChannelReader<EquiposStreamBuhoDTO> Lector) Suscribir(string alias)
    {
        // Each screen holds at most 200 pending messages. When full, the oldest message is
        // dropped, so a slow screen loses old updates and writers never wait.
        var channel = Channel.CreateBounded<EquiposStreamBuhoDTO>(new BoundedChannelOptions(200)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
        var id = Guid.NewGuid();
        // The Guid is the handle needed to unsubscribe.
        De(alias).Pantallas.TryAdd(id, channel);
        return (id, channel.Reader);
    }

    public void Desuscribir(string alias, Guid id)
    {
        // Completing the writer ends the screen's reading loop.
        if (_empresas.TryGetValue(Clave(alias), out var empresa) && empresa.Pantallas.TryRemove(id, out var channel))
            channel.Writer.TryComplete();
    }

    private void Publicar(Empresa empresa, Equipo eq, bool forzar)
    {
        // Copies and timers are skipped when no screen is watching.
        if (empresa.Pantallas.IsEmpty) return;

        if (forzar)
        {
            EquipoVivoBuhoDTO copia;
            // The snapshot is taken under the lock and written outside it. Screens then receive a
            // copy that later changes cannot touch.
            lock (eq.Cerrojo) copia = Copia(eq.Dato);
            Escribir(empresa, new EquiposStreamBuhoDTO { Tipo = "equipo", Ahora = BuhoEquiposTextos.Ahora, Equipo = copia });
            return;
        }

        // El latido del login se anuncia tarde, no en cada tic.
        lock (eq.Cerrojo)
        {
            // A publication is already scheduled, and it will copy the latest state when it fires.
            if (eq.PublicacionPendiente) return;
            eq.PublicacionPendiente = true;
        }
        Task.Delay(Agrupar).ContinueWith(_ =>
        {
            EquipoVivoBuhoDTO copia;
            lock (eq.Cerrojo)
            {
                // The flag is cleared under the same lock as the copy. A change after the copy
                // then schedules a fresh publication.
                eq.PublicacionPendiente = false;
                copia = Copia(eq.Dato);
            }
            Escribir(empresa, new EquiposStreamBuhoDTO { Tipo = "equipo", Ahora = BuhoEquiposTextos.Ahora, Equipo = copia });
        }, TaskScheduler.Default);
    }

    private static void Escribir(Empresa empresa, EquiposStreamBuhoDTO mensaje)
    {
        foreach (var channel in empresa.Pantallas.Values)
            channel.Writer.TryWrite(mensaje);
    }
    /// <summary>
    /// Cuts are copied one by one, so the list handed out is separate from the live one.
    /// </summary>
    private static EquipoVivoBuhoDTO Copia(EquipoVivoBuhoDTO d) => new()
    {
        Id = d.Id, Nombre = d.Nombre, Modelo = d.Modelo, Version = d.Version, So = d.So, Lector = d.Lector,
        Conectado = d.Conectado, UltimoContacto = d.UltimoContacto, DesconectadoDesde = d.DesconectadoDesde,
        EnSegundoPlano = d.EnSegundoPlano, ActivoDesde = d.ActivoDesde, Usuario = d.Usuario, Operario = d.Operario,
        Pantalla = d.Pantalla, Tarea = Copia(d.Tarea), Sugerida = d.Sugerida, Bateria = d.Bateria,
        Cargando = d.Cargando, BateriaPorHora = d.BateriaPorHora,
        Red = d.Red, Senal = d.Senal, Cola = d.Cola,
        Cortes = d.Cortes.Select(c => new TramoBuhoDTO { Desde = c.Desde, Hasta = c.Hasta, Tipo = c.Tipo, Texto = c.Texto }).ToList()
    };

    /// <summary>Copia de la tarea, para no entregar la que sigue viva.</summary>
    private static TareaEquipoBuhoDTO? Copia(TareaEquipoBuhoDTO? t) => t is null ? null : new TareaEquipoBuhoDTO
    {
        Tipo = t.Tipo, Pedido = t.Pedido, Numero = t.Numero, Cliente = t.Cliente, Referencia = t.Referencia,
        Detalle = t.Detalle, Hechas = t.Hechas, Total = t.Total, Desde = t.Desde, UltimaAccion = t.UltimaAccion,
        UltimaPosicion = t.UltimaPosicion, ProximaPosicion = t.ProximaPosicion
    };
}
