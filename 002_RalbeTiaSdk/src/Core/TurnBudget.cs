using System.Diagnostics;
using System.Security.Cryptography;
using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Cuenta y limita los recursos que consume UN turno del loop: iteraciones (llamadas a
/// herramientas del loop), tokens de entrada/salida sumados de todas las llamadas al modelo
/// y tiempo de pared. Cuando alguno llega al tope base, el turno no se corta: se estira por
/// tramos mientras el agente venga avanzando —trae datos que no tenía, herramientas distintas
/// que no fallan—; lo que repite lo mismo o todo le falla no se estira, y se le pide que
/// explique qué lo trabó. Y antes de un corte duro se le pide que cierre: empuja a degradar a
/// "respuesta con lo que tengo" en vez de un corte abrupto. La cuenta de tokens pesa las
/// lecturas de caché a un factor (pesan menos: son el mismo contexto leído una vez por vuelta).
/// Un especialista que corre en delegación comparte el presupuesto de su turno (ver
/// <see cref="SumarDelegacion"/>). Es por turno: no acumula estado entre conversaciones.
/// </summary>
public sealed class TurnBudget
{
    /// <summary>Vueltas "frescas" (con una herramienta nueva o pedido nuevo) que dan derecho a estirar el turno.</summary>
    private const int NovedadesParaEstirar = 2;

    /// <summary>Tope de repeticiones idénticas de una misma llamada.</summary>
    private const int RepeticionesAviso = 3;
    /// <summary>
    /// Repeating one identical call this many times marks the turn as stuck in Revisar; three
    /// repeats already block stretching and trigger the warning.
    /// </summary>
    private const int RepeticionesCorte = 5;

    /// <summary>Tope de llamadas falladas seguidas.</summary>
    private const int FallasSeguidasAviso = 4;

    /// <summary>Tope de veces seguidas igual de una consulta de resultado.</summary>
    private const int SondeosIgualesAviso = 4;
    /// <summary>
    /// Polling the same background result unchanged this many times marks the turn as stuck; four
    /// identical polls already block stretching.
    /// </summary>
    private const int SondeosIgualesCorte = 8;

    /// <summary>Tope de la espera por delegaciones que se descuenta del reloj del turno: evita estirones eternos.</summary>
    public const double MaxSegundosEnEspera = 3600;

    /// <summary>"Mínimo de tiempo nuevo" por cada estiramiento de tope de tiempo: 2 minutos.</summary>
    private const double SegundosMinimosPorTramo = 120d;

    /// <summary>
    /// Factor fijo con el que una lectura de caché pesa en la cuenta de tokens contra el tope
    /// (tokens efectivos = sin caché + salida + caché × este factor): una lectura de caché
    /// relee el contexto que ya se procesó a precio reducido, no suma contenido nuevo.
    /// </summary>
    public const double PesoDelCacheAparte = 0.1;

    /// <summary>
    /// The turn clock starts when the budget is built, so time spent before the first call counts
    /// against the wall-clock cap.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    /// <summary>
    /// All mutable counters are guarded by this lock because a delegated specialist can add usage
    /// or close waits from another thread.
    /// </summary>
    private readonly object _candado = new();
    private readonly TurnBudgetOptions _options;
    /// <summary>
    /// Call signature (tool name plus arguments without whitespace) mapped to how many times it was
    /// seen this turn; never cleared, so a repeat counts even after other calls in between.
    /// </summary>
    private readonly Dictionary<string, int> _firmas = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys already reported by Atasco, so each stuck reason is reported only once per turn; poll
    /// keys carry a "sondeo|" prefix to keep them apart from plain call signatures.
    /// </summary>
    private readonly HashSet<string> _avisadas = new(StringComparer.Ordinal);

    // Sondeos de resultado (tarea en background): consultar lo mismo sin que cambie NO es
    // avanzar, pero estarse consultando para esperar algo que llega después tampoco es repetirse.
    private readonly Dictionary<string, string> _sondeos = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts consecutive identical results per poll; any non-poll call clears it, because doing
    /// other work breaks the streak.
    /// </summary>
    private readonly Dictionary<string, int> _sondeosIguales = new(StringComparer.Ordinal);

    // Ampliaciones mientras el turno traiga datos nuevos: arrancan en los topes base del
    // opciones, se corren hacia los techos según se estira, y los tokens se actualizan con lo
    // que va contado.
    private readonly int _techoIteraciones;
    /// <summary>
    /// Ceilings are fixed at construction; only the live caps below move, and IntentarEstirar never
    /// raises them past these.
    /// </summary>
    private readonly long _techoTokens;
    private readonly double _techoSegundos;
    private readonly double _pesoDelCache;
    private int _maxIteraciones;
    private long _maxTokens;
    private double _maxSegundos;
    private long _tokensContados;
    private int _novedades;
    private int _fallasSeguidas;
    private bool _avisoFallas;

    /// <summary>Delegaciones (especialistas) que están corriendo en paralelo ahora mismo.</summary>
    private int _delegacionesAbiertas;
    /// <summary>Momento (del reloj del turno) en que arrancó la espera de las delegaciones que están corriendo ahora.</summary>
    private double _inicioDelegacion;
    /// <summary>Espera ya cerrada de las delegaciones que ya terminaron, en el reloj del turno.</summary>
    private double _segundosDelegados;

    // Investigación en el código: las vueltas que el loop completo se pasó sólo leyendo
    // código no son sospechosas (un loop se repite: escribe algo), así que no cuentan para
    // los topes de vueltas, tokens ni tiempo. La ventana es corta: pasada, la investigación
    // pura cuenta como cualquier otro trabajo y el tope real la corta.
    private int _vueltasDeCodigo;
    /// <summary>
    /// Wall time spent in free code-reading rounds; subtracted from the turn clock just like
    /// delegation wait.
    /// </summary>
    private double _segundosDeCodigo;
    private bool _warned;

    /// <summary>Consumo total del turno: las del agente y las de los especialistas que delegó.</summary>
    public ModelUsage Usage { get; private set; } = ModelUsage.Empty;

    /// <summary>
    /// Presupuesto de un turno. <paramref name="pesoDelCache"/> es el factor (0–1) con el que
    /// una lectura de caché pesa en la cuenta de tokens contra el tope: 1 = la lectura pesa como
    /// una escritura (el default); quien crea el turno puede pasar el peso del modelo, así que un
    /// agente con muchas vueltas (cada una reenvía el contexto entero y lo lee de caché) no se
    /// corta primero por el contexto que no procesó. La plata nunca depende de este peso.
    /// </summary>
    public TurnBudget(TurnBudgetOptions options, double pesoDelCache = 1d)
    {
        // Options are kept for the base caps used when sizing each stretch step and for the
        // warning fraction.
        _options = options;
        // Clamped so a bad weight can neither make cache reads count more than fresh input nor go
        // negative.
        _pesoDelCache = Math.Clamp(pesoDelCache, 0d, 1d);
        _maxIteraciones = options.MaxIterations;
        _maxTokens = options.MaxTokens;
        _maxSegundos = options.MaxWallClockSeconds;
        // A factor below 1 is treated as 1, so the ceiling is never below the base cap.
        var factor = Math.Max(1d, options.TopeDuroFactor);
        // Example: MaxIterations 24 with factor 4 gives an iteration ceiling of 96; MaxTokens
        // 1,500,000 gives 6,000,000.
        _techoIteraciones = (int)Math.Ceiling(options.MaxIterations * factor);
        _techoTokens = (long)Math.Ceiling(options.MaxTokens * factor);
        // The time ceiling is an absolute number of seconds rather than a factor; if it is 0 or
        // below the base, the time cap cannot stretch.
        _techoSegundos = Math.Max(options.MaxWallClockSeconds, options.TopeDuroSegundos);
    }

    public int Iterations { get; private set; }

    public TimeSpan Elapsed => _stopwatch.Elapsed;

    public long TokensContados
    {
        get { lock (_candado) return _tokensContados; }
    }

    /// <summary>Tiempo de pared que le queda al turno antes del tope de corte.</summary>
    public TimeSpan Restante
    {
        // Measured against the ceiling, not the live cap, so this is the most time the turn could
        // still get if it keeps stretching.
        get { lock (_candado) return TimeSpan.FromSeconds(Math.Max(0d, _techoSegundos - SegundosQueCuentan())); }
    }

    /// <summary>Cuántas veces se estiró el turno porque venía avanzando.</summary>
    public int Extensiones { get; private set; }

    /// <summary>
    /// ¿Esta pasada del loop consistió sólo en leer código (sin tocar herramientas de escritura,
    /// web ni memoria)? Esas pasadas no gastan el presupuesto: pueden ser una investigación
    /// entera del producto y un loop se repite (termina o escribe algo).
    /// </summary>
    public static bool SoloLeyoCodigo(
        IReadOnlyList<ModelContentBlock.ToolUse> llamadas,
        IEnumerable<Tools.IAgentTool> toolset)
    {
        // An empty round does not count as code reading, so a model that returns no calls cannot
        // use up free rounds.
        if (llamadas.Count == 0)
            return false;
        var deCodigo = toolset.Where(HerramientasDeCodigo.LeeCodigo)
            .Select(t => t.Descriptor.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tool names are compared case-insensitively; one call outside the code-reading set makes
        // the whole round count.
        return llamadas.All(l => deCodigo.Contains(l.Name));
    }

    /// <summary>
    /// Le devuelve al turno una vuelta consumida sólo leyendo código: iteración, tokens de esa
    /// llamada y tiempo. False cuando ya gastó sus vueltas libres.
    /// </summary>
    public bool DescontarVueltaDeCodigo(ModelUsage usage, TimeSpan duracion)
    {
        lock (_candado)
        {
            // Once VueltasDeCodigoLibres is used up, code rounds stop being refunded; with 0, no
            // round is ever free.
            if (_vueltasDeCodigo >= _options.VueltasDeCodigoLibres)
                return false;
            _vueltasDeCodigo++;
            // Floored at zero in case the refunded usage is larger than what has been counted so
            // far.
            _tokensContados = Math.Max(0, _tokensContados - Contados(usage));
            _segundosDeCodigo += Math.Max(0d, duracion.TotalSeconds);
            return true;
        }
    }

    /// <summary>Vueltas que cuentan para los topes: el total del turno menos las de investigación en el código.</summary>
    private int VueltasQueCuentan() => Iterations - _vueltasDeCodigo;

    public void CountIteration()
    {
        lock (_candado)
        {
            Iterations++;
        }
    }

    public void AddUsage(ModelUsage usage)
    {
        lock (_candado)
        {
            Usage += usage;
            _tokensContados += Contados(usage);
        }
    }

    /// <summary>
    /// Suma al turno el consumo de un agente corrido en delegación (Selrovik o un especialista): su
    /// plata sí es de este turno. Si su cuenta quedó <paramref name="fueraDelTope"/>, esos tokens
    /// no se cuentan contra los topes del turno. El tiempo de pared corre aparte (ver
    /// <see cref="EsperarDelegacion"/>).
    /// </summary>
    public void SumarDelegacion(TurnBudget delegado, bool fueraDelTope)
    {
        // Usage is read before taking this lock so the two budgets' locks are never held together.
        var usage = delegado.Usage;
        lock (_candado)
        {
            Usage += usage;
            // The spend is always added to Usage; only the count against the caps is optional.
            if (!fueraDelTope)
                _tokensContados += Contados(usage);
        }
    }

    /// <summary>
    /// Abre un tramo de espera de delegación: mientras dure, el reloj del turno NO cuenta ese
    /// tiempo: es el mismo wall-clock de los especialistas (su propio presupuesto le cuenta el
    /// tope), se suma por unión —dos especialistas en paralelo cuentan una vez— y evita que Selrovik
    /// se corte esperando especialistas cuando el turno ya venía estirado por su propio trabajo.
    /// </summary>
    public IDisposable EsperarDelegacion()
    {
        lock (_candado)
        {
            // Only the first of several overlapping delegations starts the wait, so parallel
            // specialists are counted once (union of intervals).
            if (_delegacionesAbiertas++ == 0)
                _inicioDelegacion = _stopwatch.Elapsed.TotalSeconds;
        }

        return new Espera(this);
    }

    /// <summary>
    /// Anota una llamada para detectar atascos: una llamada nueva sin error marca un "avance"
    /// que permite estirar el tope si el turno venía avanzando; repetir lo mismo o que todo
    /// falle acumula para el corte por atasco. Las consultas que sondean el resultado de una
    /// tarea en background (<paramref name="sondeo"/>) sólo son avance si el resultado cambió.
    /// </summary>
    public void RegistrarLlamada(string tool, string argumentos, bool error, bool sondeo = false, string? resultado = null)
    {
        // Whitespace is stripped so the same arguments formatted differently still give the same
        // signature; a null argument string is treated as empty.
        var firma = tool + "|" + new string((argumentos ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        lock (_candado)
        {
            if (sondeo)
            {
                // Polls skip the repeat map entirely; they are judged only by whether their result
                // changed.
                RegistrarSondeo(firma, error, resultado ?? string.Empty);
                return;
            }
            // Any normal call ends every streak of identical polls.
            _sondeosIguales.Clear();
            var veces = _firmas.GetValueOrDefault(firma) + 1;
            _firmas[firma] = veces;
            if (error)
                _fallasSeguidas++;
            else
            {
                _fallasSeguidas = 0;
                _avisoFallas = false;
                // Only the first successful use of a signature counts as progress; a failure on
                // the first use does not count.
                if (veces == 1)
                    _novedades++;
            }
        }
    }

    /// <summary>
    /// Anota un sondeo: repetir la misma consulta con el mismo resultado no es avance y suma
    /// para el corte; un resultado distinto cuenta como novedad.
    /// </summary>
    private void RegistrarSondeo(string firma, bool error, string huella)
    {
        // A failed poll adds to consecutive failures but leaves the stored result and the
        // identical-poll streak as they were.
        if (error)
        {
            _fallasSeguidas++;
            return;
        }

        // Results are compared ordinally, so any change, even whitespace, counts as a new result.
        var repite = _sondeos.TryGetValue(firma, out var vista) && string.Equals(vista, huella, StringComparison.Ordinal);
        _sondeos[firma] = huella;
        _sondeosIguales[firma] = repite
            ? _sondeosIguales.GetValueOrDefault(firma) + 1
            : 1;
        if (repite)
            return; // mismo resultado que la vez pasada: no cuenta como novedad

        _fallasSeguidas = 0;
        _avisoFallas = false;
        _novedades++;
    }

    /// <summary>
    /// Una instrucción nueva del usuario (tanto en chat como desde una interrupción) prueba que
    /// el turno sigue vivo: le da crédito para estirarse un ratito más si hace falta, acotado
    /// por el techo (la extensión se niega si el turno viene repitiéndose).
    /// </summary>
    public void PedidoNuevoDelUsuario()
    {
        // A new user request gives exactly enough progress credit to allow one stretch, but
        // repetition checks can still refuse it.
        lock (_candado)
            _novedades += NovedadesParaEstirar;
    }

    /// <summary>
    /// El avance del turno contra el presupuesto: Normal, Warning (fracción del techo alcanzada,
    /// degradación) o Exhausted. <paramref name="limite"/> sale con qué se agotó o está por
    /// agotarse (en ese orden de precedencia). Usa los topes del turno —vivos y ampliados
    /// mientras el turno trae datos nuevos— menos las vueltas que no cuentan por investigación
    /// en el código.
    /// </summary>
    public BudgetState Evaluate(out string? limite)
    {
        lock (_candado)
        {
            limite = null;
            var segundos = SegundosQueCuentan();
            var vueltas = VueltasQueCuentan();
            // Order matters: iterations come before tokens, which come before time, so this is the
            // reported limit when several are exhausted.
            if (vueltas >= _maxIteraciones)
                limite = "iteraciones";
            else if (_tokensContados >= _maxTokens)
                limite = "tokens";
            else if (segundos >= _maxSegundos)
                limite = "tiempo";
            if (limite is not null)
                return BudgetState.Exhausted;

            // The warning compares against the ceilings, not the live caps. Example: ceiling 96
            // and 0.8 warns at 76.8, so at 77 rounds counted.
            var warnAt = _options.WarnAtFraction;
            if (vueltas >= _techoIteraciones * warnAt)
                limite = "iteraciones";
            else if (_tokensContados >= _techoTokens * warnAt)
                limite = "tokens";
            else if (segundos >= _techoSegundos * warnAt)
                limite = "tiempo";
            return limite is not null ? BudgetState.Warning : BudgetState.Normal;
        }
    }

    /// <summary>
    /// Antes de un corte duro el loop revisa si el turno sigue avanzando: si trajo datos o
    /// herramientas nuevas y no se repite, le da un tramo más (la mitad del tope base, sin pasar
    /// el techo). Mientras se repite o todo le falla, se le pide que explique qué lo trabó y
    /// cuál es su próximo intento.
    /// </summary>
    public RevisionDeAvance Revisar()
    {
        var nivel = Evaluate(out var limite);
        var estirado = false;
        // Only an exhausted turn tries to stretch; it is then re-evaluated so the caller sees the
        // state after the raise.
        if (nivel == BudgetState.Exhausted && IntentarEstirar(limite!))
        {
            estirado = true;
            nivel = Evaluate(out limite);
        }

        lock (_candado)
        {
            // The stuck cutoff is stricter than the warning: 5 identical calls, 8 identical polls,
            // or 8 consecutive failures (twice the warning level).
            var trabado = _firmas.Values.Any(v => v >= RepeticionesCorte)
                || _sondeosIguales.Values.Any(v => v >= SondeosIgualesCorte)
                || _fallasSeguidas >= FallasSeguidasAviso * 2;
            // When stuck, no reason text is produced, so the caller uses the fixed cut message
            // instead.
            return new RevisionDeAvance(nivel, limite, estirado, trabado ? null : Atasco(), trabado);
        }
    }

    /// <summary>
    /// Aviso único por turno: el loop lo inyecta cuando el agente cruza el umbral y así degrada
    /// a dar su respuesta con lo que tiene, en vez de entregar un error genérico al agotarse.
    /// </summary>
    public bool ShouldWarnOnce()
    {
        lock (_candado)
        {
            if (_warned)
                return false;
            _warned = true;
            return true;
        }
    }

    /// <summary>
    /// Hechos de consumo del turno para el pie de respuesta al cerrar. "maxSegundos" suma al tope
    /// el tiempo que no contó (espera de delegaciones e investigación en el código), así
    /// "segundos" se compara contra el mismo reloj.
    /// </summary>
    public Dictionary<string, object> ToFacts()
    {
        lock (_candado)
        {
            var elapsed = _stopwatch.Elapsed.TotalSeconds;
            // Time that did not count: delegation wait plus code rounds, with wait capped at
            // MaxSegundosEnEspera.
            var espera = elapsed - SegundosQueCuentan();
            var facts = new Dictionary<string, object>
            {
                ["iteraciones"] = Iterations,
                ["maxIteraciones"] = _maxIteraciones,
                ["tokensEntrada"] = Usage.InputTokens,
                ["tokensSalida"] = Usage.OutputTokens,
                ["tokensCacheados"] = Usage.CachedInputTokens,
                ["tokensEscritosCache"] = Usage.CacheWriteTokens,
                ["tokensEscritosCache1h"] = Usage.CacheWrite1hTokens,
                ["tokensContados"] = _tokensContados,
                ["maxTokens"] = _maxTokens,
                ["segundos"] = Math.Round(elapsed, 1),
                ["maxSegundos"] = Math.Round(_maxSegundos + espera),
                ["extensiones"] = Extensiones
            };
            if (_vueltasDeCodigo > 0)
                facts["vueltasDeCodigo"] = _vueltasDeCodigo;
            if (espera >= 1)
                facts["segundosDelegados"] = Math.Round(espera);
            return facts;
        }
    }

    /// <summary>
    /// Si el límite agotado todavía tiene margen hasta el techo y el turno viene avanzando
    /// (novedades sin repeticiones ni sondeos iguales), sube los topes un tramo sin pasar el techo.
    /// </summary>
    private bool IntentarEstirar(string limite)
    {
        lock (_candado)
        {
            // Any limit other than iterations or tokens is treated as time.
            var hayMargen = limite switch
            {
                "iteraciones" => _maxIteraciones < _techoIteraciones,
                "tokens" => _maxTokens < _techoTokens,
                _ => _maxSegundos < _techoSegundos
            };
            // Stretching needs at least two progress marks since the last stretch and no call or
            // poll that has reached its warning threshold this turn.
            if (!hayMargen || _novedades < NovedadesParaEstirar
                || _firmas.Values.Any(v => v >= RepeticionesAviso)
                || _sondeosIguales.Values.Any(v => v >= SondeosIgualesAviso))
                return false;

            // Each step starts from whichever is higher, the cap or current use, and adds half the
            // base (at least 2). Example: base 24, at 24 rounds gives 36, then 48, up to 96.
            _maxIteraciones = Math.Min(_techoIteraciones, Math.Max(_maxIteraciones, VueltasQueCuentan()) + Math.Max(2, _options.MaxIterations / 2));
            // Tokens step by half the base cap. Example: base 1,500,000 reached goes to 2,250,000,
            // at most the ceiling.
            _maxTokens = Math.Min(_techoTokens, Math.Max(_maxTokens, _tokensContados) + Math.Max(1, _options.MaxTokens / 2));
            // Time steps by at least 120 s or half the base. Example: base 480 becomes 720, and
            // never above TopeDuroSegundos.
            _maxSegundos = Math.Min(_techoSegundos, Math.Max(_maxSegundos, SegundosQueCuentan()) + Math.Max(SegundosMinimosPorTramo, _options.MaxWallClockSeconds / 2d));
            // Progress credit is spent, so the next stretch needs new progress.
            _novedades = 0;
            Extensiones++;
            return true;
        }
    }

    /// <summary>Tokens efectivos de un uso: sin caché + salida + caché pesado al factor del modelo.</summary>
    private long Contados(ModelUsage usage)
    {
        // Clamped so a cached count larger than total input, or negative, cannot make the result
        // go wrong.
        var cacheados = Math.Clamp(usage.CachedInputTokens, 0, usage.InputTokens);
        // Example: input 10,000 of which 8,000 cached, output 500, weight 0.1 gives 2,000 + 500 +
        // 800 = 3,300.
        return usage.InputTokens - cacheados + usage.OutputTokens + (long)Math.Ceiling(cacheados * _pesoDelCache);
    }

    /// <summary>Tiempo de pared que cuenta contra el tope del turno: corrido menos la espera por delegaciones (ver <see cref="EsperarDelegacion"/>, incluida una delegación aún abierta) y el tiempo de las vueltas de código.</summary>
    private double SegundosQueCuentan()
    {
        var transcurrido = _stopwatch.Elapsed.TotalSeconds;
        // A delegation still running counts its wait so far, so the clock pauses while waiting and
        // does not just catch up at the end.
        var abierta = _delegacionesAbiertas > 0 ? transcurrido - _inicioDelegacion : 0d;
        var espera = Math.Min(MaxSegundosEnEspera, _segundosDelegados + abierta);
        // Floored at zero because the subtracted time could be more than the elapsed time.
        return Math.Max(0d, transcurrido - espera - _segundosDeCodigo);
    }

    /// <summary>Cierra el tramo de espera de delegación cuando la union ya no tiene especialistas corriendo.</summary>
    private void CerrarEspera()
    {
        lock (_candado)
        {
            // Guards against closing more waits than were opened, which would make the counter go
            // negative.
            if (_delegacionesAbiertas == 0)
                return;
            if (--_delegacionesAbiertas == 0)
                _segundosDelegados += _stopwatch.Elapsed.TotalSeconds - _inicioDelegacion;
        }
    }

    /// <summary>Frase corta con el motivo más evidente del atasco, para el aviso del turno.</summary>
    private string? Atasco()
    {
        var repetida = _firmas.FirstOrDefault(kv => kv.Value >= RepeticionesAviso && !_avisadas.Contains(kv.Key));
        if (repetida.Key is not null)
        {
            _avisadas.Add(repetida.Key);
            return $"llamaste {repetida.Value} veces a `{repetida.Key.Split('|')[0]}` con los mismos argumentos";
        }
        var consulta = _sondeosIguales.FirstOrDefault(kv => kv.Value >= SondeosIgualesAviso && !_avisadas.Contains("sondeo|" + kv.Key));
        if (consulta.Key is not null)
        {
            _avisadas.Add("sondeo|" + consulta.Key);
            return $"consultaste {consulta.Value} veces seguidas `{consulta.Key.Split('|')[0]}` y devolvió lo mismo: lo que " +
                   "esperás no cambió y consultarlo de nuevo no lo apura";
        }
        if (_fallasSeguidas >= FallasSeguidasAviso && !_avisoFallas)
        {
            _avisoFallas = true;
            return $"las últimas {_fallasSeguidas} herramientas que usaste fallaron";
        }
        return null;
    }

    /// <summary>Espera de delegación: al disponerse, el reloj del turno vuelve a contar el tramo.</summary>
    private sealed class Espera(TurnBudget presupuesto) : IDisposable
    {
        /// <summary>
        /// 0 while open, 1 once disposed; Interlocked makes a second or concurrent Dispose a no-op,
        /// so the counter drops only once.
        /// </summary>
        private int _cerrada;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _cerrada, 1) == 0)
                presupuesto.CerrarEspera();
        }
    }
}

/// <summary>
/// Avisos sobre el avance del turno (estirado y atasco) que se le inyectan al modelo: orientan
/// cómo seguir —terminar con lo que hay, o cerrar explicando qué se trabó—.
/// </summary>
public static class AvisosDeAvance
{
    /// <summary>Mensaje para el agente cuyo turno se cortó por atasco: que entregue lo que logró y explique qué lo trabó.</summary>
    public const string CorteDeAtasco =
        "Cortamos acá: seguís repitiendo lo mismo sin avanzar. No pidas más herramientas: entregá tu respuesta con lo que lograste y explicá qué te trabó y qué probaste.";

    /// <summary>
    /// Aviso de que el turno sigue avanzando: se estira el tope y se le pide revisar si ya tiene
    /// lo necesario para terminar, para no perder lo investigado.
    /// </summary>
    public static string Estirado(TurnBudget budget)
        => $"Venís trayendo datos nuevos, así que tenés más margen (llevás {Math.Round(budget.Elapsed.TotalMinutes, 1)} minutos " +
           $"y {budget.Iterations} vueltas). Antes de la próxima herramienta, revisá en una línea si lo que estás haciendo te " +
           "acerca a terminar: si ya tenés lo necesario, cerrá.";

    /// <summary>Aviso cuando el turno empieza a repetirse o a fallarle todo: pide cambiar de enfoque o cerrar explicando el bloqueo.</summary>
    public static string Atasco(string motivo)
        => $"Parece que te trabaste: {motivo}. Hacer lo mismo no va a dar otro resultado. Releé el error o lo que devolvió, " +
           "pensá por qué pasa y cambiá de enfoque (otro dato, otra herramienta, el doc o el código). Si no hay forma de " +
           "seguir, cerrá diciendo qué te frenó y qué probaste.";
}

/// <summary>
/// Lista de pendientes del turno: el agente arma y actualiza su propio plan con la herramienta `tareas`. El estado se
/// <see cref="Reemplazar"/> entero: cuando el modelo vuelve a llamar la herramienta manda la
/// lista completa. Se puede compartir entre el agente y sus especialistas; por eso el acceso se
/// protege con el candado. Si al cerrar quedaron pendientes, se le pide revisarlos o cerrar la
/// respuesta señalando cuáles no llegó a hacer.
/// </summary>
public sealed class TurnTaskList
{
    /// <summary>Estado "pendiente": sin hacer.</summary>
    public const string Pendiente = "pendiente";

    /// <summary>Estado "en curso": lo que se está haciendo ahora.</summary>
    public const string EnCurso = "en_curso";

    /// <summary>Estado "hecha": terminada.</summary>
    public const string Hecha = "hecha";

    /// <summary>Estado "descartada": no va, con el motivo escrito en el texto de la tarea.</summary>
    public const string Descartada = "descartada";

    /// <summary>
    /// The list can be shared between the agent and its specialists, so every read and write goes
    /// through this lock.
    /// </summary>
    private readonly object _candado = new();
    private List<Tarea> _tareas = [];

    /// <summary>
    /// Written only inside the lock in AvisoDeCierre, so the closing warning is given once per
    /// list.
    /// </summary>
    public bool AvisoDeCierreDado { get; private set; }

    /// <summary>Estado vigente de la lista.</summary>
    public IReadOnlyList<Tarea> Tareas
    {
        // Returns a copy so callers can iterate without holding the lock while Reemplazar swaps
        // the list.
        get { lock (_candado) return _tareas.ToList(); }
    }

    /// <summary>Las tareas que siguen abiertas: sin hacer o en curso.</summary>
    public IReadOnlyList<Tarea> Abiertas
        => Tareas.Where(t => t.Estado is Pendiente or EnCurso).ToList();

    /// <summary>
    /// Reemplaza el estado entero de la lista: cada llamada de la herramienta manda la lista
    /// completa, así que alcanza con volver a copiar lo que viene y lo anterior se descarta.
    /// </summary>
    public void Reemplazar(IEnumerable<Tarea> tareas)
    {
        // Any earlier state is dropped; an empty input clears the list.
        lock (_candado)
            _tareas = tareas.ToList();
    }

    /// <summary>
    /// Aviso de cierre cuando al armarse la respuesta siguen tareas abiertas en la lista: el
    /// agente las revisa y las hace o las marca descartadas antes de cerrar. Se dispara una
    /// sola vez por turno. Null sin tareas abiertas.
    /// </summary>
    public string? AvisoDeCierre()
    {
        lock (_candado)
        {
            var abiertas = _tareas.Where(t => t.Estado is Pendiente or EnCurso).ToList();
            // With no open tasks, this returns null without using up the one-time warning.
            if (abiertas.Count == 0 || AvisoDeCierreDado)
                return null;
            AvisoDeCierreDado = true;
            return "Te quedan tareas abiertas en tu lista: " + string.Join("; ", abiertas.Select(t => $"«{t.Texto}»"))
                   + ". Hacelas y verificá el resultado; las que no van, marcalas descartada con `tareas` y decí por qué en la respuesta. "
                   + "Si no se pueden hacer en este turno, decilo en la respuesta.";
        }
    }

    /// <summary>Una tarea de la lista.</summary>
    public sealed record Tarea(string Texto, string Estado);
}
