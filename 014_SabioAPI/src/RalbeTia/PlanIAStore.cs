using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Comunes;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Events;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Registra, por cada hilo, qué tarjeta del canvas se modeló. Se lleva solo: el agente del
/// modelador avisa cuando termina una y el hilo de la cámara anota el vínculo. Así el botón
/// «Generar plan» no tiene que adivinar en qué estaba el cliente — lo sabe.
///
/// Junto con las tarjetas guarda el último plan que se hizo y, sobre todo, la foto de qué
/// renglones quedaron hechos: así un plan nuevo sabe qué renglones ya estaban resueltos y solo
/// trae lo que falta, en vez de volver a cobrar lo mismo.
/// </summary>
public sealed class PlanIAStore
{
    private readonly PlanIAComposer _composer;
    private readonly object _puerta = new();

    public PlanIAStore(PlanIAComposer composer) => _composer = composer;

    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(14);
    private static readonly TimeSpan CadaCuantoPurgar = TimeSpan.FromHours(6);
    private DateTime _ultimaPurga = DateTime.MinValue;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Quita los archivos que llevan semanas sin escribirse.</summary>
    private void PurgarSiToca()
    {
        // Only the timestamp check is under the lock; the folder purge itself runs outside it so
        // slow disk work does not block readers and writers. With a six hour gap, at most one
        // purge starts per window even when many calls arrive together.
        lock (_puerta)
        {
            if (DateTime.UtcNow - _ultimaPurga < CadaCuantoPurgar) return;
            _ultimaPurga = DateTime.UtcNow;
        }
        RalbeTiaPropuestaStore.PurgarCarpeta(Raiz(), Vigencia);
    }

    public PlanIARegistro? PorSesion(string alias, string usuario, string sesionId)
    {
        if (string.IsNullOrWhiteSpace(sesionId)) return null;
        lock (_puerta) return Leer(Archivo(alias, usuario, sesionId));
    }

    /// <summary>El plan por su numero.</summary>
    public PlanIARegistro? PorId(string alias, string usuario, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // PorId has to scan and deserialize every file of the user because files are named by
        // session, not by plan Id.
        lock (_puerta) return Todos(alias, usuario).FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Los planes que modelaron la tarjeta pedida, del mas nuevo al mas viejo.
    /// </summary>
    public List<PlanIARegistro> ConTarjeta(string alias, string usuario, string propuestaId)
    {
        if (string.IsNullOrWhiteSpace(propuestaId)) return new List<PlanIARegistro>();
        lock (_puerta)
            return Todos(alias, usuario)
                .Where(r => r.Tarjetas.Values.Contains(propuestaId, StringComparer.Ordinal))
                .OrderByDescending(r => r.ActualizadoUtc)
                .ToList();
    }

    /// <summary>Los renglones que faltan de UNA tarjeta, hecho actual, sin volver a armar nada.</summary>
    public List<PlanIARenglon> PendientesDeLaTarjeta(string aliasDatos, string usuario, string propuestaId)
        => _composer.Renglones(aliasDatos, usuario)
            .Where(r => !r.Hecho && string.Equals(r.PropuestaId, propuestaId, StringComparison.Ordinal))
            .ToList();

    public PlanIARegistro? UltimoRegistro(string alias, string usuario)
    {
        lock (_puerta)
            return Todos(alias, usuario)
                .Where(r => r.Plan is not null)
                .OrderByDescending(r => r.ActualizadoUtc)
                .FirstOrDefault();
    }

    /// <summary>El hilo de la camara avisa que esta tarjeta quedo modelada.</summary>
    public void AnotarTarjeta(string alias, string aliasDatos, string usuario, string sesionId,
        string tipo, string propuestaId)
    {
        if (string.IsNullOrWhiteSpace(sesionId) || string.IsNullOrWhiteSpace(tipo)
            || string.IsNullOrWhiteSpace(propuestaId))
            return;

        lock (_puerta)
        {
            var r = Leer(Archivo(alias, usuario, sesionId)) ?? Nuevo(alias, aliasDatos, usuario, sesionId);
            // One card per tipo: a later card of the same tipo replaces the earlier one in this
            // thread.
            r.Tarjetas[tipo] = propuestaId;
            // Only tipos that go into the plan move UltimaTarjetaUtc; other canvas tipos are still
            // recorded but leave that time untouched.
            if (PlanIAComposer.EntraEnElPlan(tipo)) r.UltimaTarjetaUtc = DateTime.UtcNow;
            r.ActualizadoUtc = DateTime.UtcNow;
            Escribir(r);
        }
        PurgarSiToca();
    }

    /// <summary>
    /// Guarda el plan que salio y la foto de sus renglones, y junta las tarjetas que
    /// acababan de crearse en la misma conversacion. Devuelve el registro con su numero.
    /// </summary>
    public PlanIARegistro GuardarPlan(string alias, string aliasDatos, string usuario, string sesionId,
        AgentPlanDTO plan, IReadOnlyDictionary<string, string> tarjetas, List<PlanIARenglon> foto)
    {
        PlanIARegistro r;
        lock (_puerta)
        {
            r = Leer(Archivo(alias, usuario, sesionId)) ?? Nuevo(alias, aliasDatos, usuario, sesionId);
            // TryAdd keeps a card already recorded for that tipo, so cards sent with the plan
            // never overwrite one the listener already noted for the same tipo.
            foreach (var (tipo, id) in tarjetas) r.Tarjetas.TryAdd(tipo, id);

            plan.Id = r.Id;
            // Revisions count per thread starting at 1: a thread with no plan yet gets 1, and one
            // whose last plan was revision 4 gets 5.
            plan.Revision = (r.Plan?.Revision ?? 0) + 1;
            plan.CreadoUtc = DateTime.UtcNow;
            r.Plan = plan;
            r.Foto = foto;
            r.AliasDatos = aliasDatos;
            r.ActualizadoUtc = plan.CreadoUtc;

            // The same foto list is stored both as the current Foto and inside this revision, so
            // both point to one instance while the registro is in memory.
            r.Historial.Add(new PlanIARevision
            {
                Revision = plan.Revision,
                CreadoUtc = plan.CreadoUtc,
                Titulo = plan.Titulo,
                NoSeHace = plan.NoSeHace.ToList(),
                Decisiones = plan.Decisiones.ToList(),
                Renglones = foto
            });
            // Trims the oldest entries from the front: with 31 entries, one is removed and
            // revisions 2..31 remain. The cap keeps a long-running thread's file bounded.
            if (r.Historial.Count > MaxRevisiones)
                r.Historial.RemoveRange(0, r.Historial.Count - MaxRevisiones);

            Escribir(r);
        }
        PurgarSiToca();
        return r;
    }

    private static PlanIARegistro Nuevo(string alias, string aliasDatos, string usuario, string sesionId)
        => new()
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            SesionId = sesionId,
            Alias = alias,
            AliasDatos = aliasDatos,
            Usuario = usuario,
            CreadoUtc = DateTime.UtcNow,
            ActualizadoUtc = DateTime.UtcNow
        };

    /// <summary>
    /// Cada revision completa queda para comparar despues. Acotado para que una sesion que
    /// itera todo el dia no haga crecer el archivo sin fin.
    /// </summary>
    private const int MaxRevisiones = 30;

    /// <summary>
    /// Lazy enumeration: files are read one by one while the caller iterates, so callers keep it
    /// inside the lock until ToList or FirstOrDefault ends. Unreadable or expired files are
    /// skipped.
    /// </summary>
    private static IEnumerable<PlanIARegistro> Todos(string alias, string usuario)
    {
        var dir = Carpeta(alias, usuario);
        if (!Directory.Exists(dir)) yield break;
        foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
        {
            var r = Leer(f);
            if (r is not null) yield return r;
        }
    }

    private static PlanIARegistro? Leer(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Expiry is checked on every read, not only by the periodic purge, so a stale file is
            // deleted and reported as missing even if the purge has not run yet. Lookups and
            // listings therefore never return a registro older than fourteen days since its last
            // write.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > Vigencia)
            {
                File.Delete(path); // pasó la vigencia: se cae solo
                return null;
            }
            // Any failure, including unreadable JSON or a file locked by another process, ends in
            // the catch and reads as "no registro", so a damaged file behaves like a new thread.
            return JsonSerializer.Deserialize<PlanIARegistro>(File.ReadAllText(path, Encoding.UTF8), JsonOpts);
        }
        catch { return null; }
    }

    private static void Escribir(PlanIARegistro r)
    {
        try
        {
            var path = Archivo(r.Alias, r.Usuario, r.SesionId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write failures are only logged; callers get no error, and GuardarPlan still returns
            // the in-memory registro with its new revision even if nothing reached disk.
            File.WriteAllText(path, JsonSerializer.Serialize(r, JsonOpts), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudo guardar el plan del hilo {Sesion}", r.SesionId);
        }
    }

    private static string Raiz() => Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "planes");

    private static string Carpeta(string alias, string usuario)
        => Path.Combine(Raiz(), UsuariosIAPreviaStore.Seguro(alias), UsuariosIAPreviaStore.Seguro(usuario));

    private static string Archivo(string alias, string usuario, string sesionId)
        => Path.Combine(Carpeta(alias, usuario), UsuariosIAPreviaStore.Seguro(sesionId) + ".json");
}

/// <summary>Lo que queda guardado por cada hilo: sus tarjetas, el ultimo plan y su historia.</summary>
public sealed class PlanIARegistro
{
    public string Id { get; set; } = "";
    public string SesionId { get; set; } = "";
    public string Alias { get; set; } = "";
    public string AliasDatos { get; set; } = "";
    public string Usuario { get; set; } = "";
    public Dictionary<string, string> Tarjetas { get; set; } = new(StringComparer.Ordinal);
    public DateTime CreadoUtc { get; set; }
    public DateTime ActualizadoUtc { get; set; }
    public DateTime UltimaTarjetaUtc { get; set; }
    public AgentPlanDTO? Plan { get; set; }
    public List<PlanIARenglon> Foto { get; set; } = new();
    public List<PlanIARevision> Historial { get; set; } = new();
}

/// <summary>Una de estas queda guardada por cada revision del plan.</summary>
public sealed class PlanIARevision
{
    public int Revision { get; set; }
    public DateTime CreadoUtc { get; set; }
    public string Titulo { get; set; } = "";
    public List<AgentPlanNoSeHaceDTO> NoSeHace { get; set; } = new();
    public List<AgentPlanDecisionDTO> Decisiones { get; set; } = new();
    public List<PlanIARenglon> Renglones { get; set; } = new();
}

/// <summary>Un renglon del plan: que se hace, sobre que tarjeta y si ya quedo hecho.</summary>
public sealed class PlanIARenglon
{
    public bool Hecho { get; set; }
    public string? Error { get; set; }
    public string Tarjeta { get; set; } = "";
    public string PropuestaId { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Destino { get; set; } = "";
    public string Accion { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Resumen { get; set; } = "";
    public List<string> Advertencias { get; set; } = new();
    public List<string> Detalles { get; set; } = new();
    public string PayloadJson { get; set; } = "";
}

/// <summary>
/// El hilo de la camara pasa cada evento de la IA por aqui. Solo se entera de lo que importa
/// de verdad: que se termino de diseñar una tarjeta, y cual.
/// </summary>
public sealed class PlanIAHiloSink : IAgentEventSink
{
    private readonly PlanIAStore _planes;
    private readonly string _alias;
    private readonly string _aliasDatos;
    private readonly string _usuario;

    public PlanIAHiloSink(PlanIAStore planes, string alias, string aliasDatos, string usuario)
    {
        _planes = planes;
        _alias = alias;
        _aliasDatos = aliasDatos;
        _usuario = usuario;
    }

    public ValueTask WriteAsync(AgentEvent agentEvent, CancellationToken cancellationToken)
    {
        try
        {
            // Only CardPrepared events count; every other event type passes through with no disk
            // work.
            if (agentEvent.Type != AgentEventType.CardPrepared) return ValueTask.CompletedTask;
            var facts = agentEvent.Facts;
            if (facts is null || !facts.TryGetValue("tipo", out var t) || !facts.TryGetValue("propuesta", out var p))
                return ValueTask.CompletedTask;
            // Non-canvas tipos are ignored so the registro only holds cards the plan can use.
            if (!AgentPropuestaTipos.EsCanvas(t?.ToString())) return ValueTask.CompletedTask;

            // The propuesta fact may be null; it becomes "", which AnotarTarjeta rejects, so
            // nothing is written.
            _planes.AnotarTarjeta(_alias, _aliasDatos, _usuario, agentEvent.SessionId,
                t!.ToString()!, p?.ToString() ?? "");
        }
        catch { /* nunca tumbo un hilo por llevar el registro */ }
        return ValueTask.CompletedTask;
    }

    public ValueTask CompleteAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
