/*
 * Builds column-oriented, in-memory cube data from database rows and caches finished cubes by key.
 * A per-column builder is chosen from the column's CLR type and receives one value per row. It
 * produces a typed column: numbers become doubles, dates become day numbers, and everything else
 * becomes dictionary-encoded dimension codes with labels. The cache runs each load on the thread
 * pool and lets callers of the same key share one entry and its progress. It drops failed or
 * cancelled loads, expires idle finished entries, and after each successful load evicts the least
 * recently used entries until the count and size limits hold.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Cubos {
    /// <summary>
    /// Progress shared between a running load and its readers: FilasLeidas is -1 until a row count
    /// is reported, and Volatile reads and writes let other threads see the latest count without
    /// taking a lock.
    /// </summary>
    public sealed class CuboProgreso {
        private int _filas = -1;
        public DateTime Inicio { get; } = DateTime.UtcNow;
        public int FilasLeidas => Volatile.Read(ref _filas);
        internal void Filas(int n) => Volatile.Write(ref _filas, n);
        internal void Reiniciar() => Volatile.Write(ref _filas, -1);
    }
    public sealed class CuboDemasiadoGrandeException : Exception {
        public int MaxFilas { get; }
        public CuboDemasiadoGrandeException(int maxFilas)
            : base($"El cubo trae más de {maxFilas:N0} filas: achicá el período o filtrá la consulta.") { MaxFilas = maxFilas; }
    }

    public abstract class CuboColumna { public abstract CuboTipoColumna Tipo { get; } public string Nombre { get; } protected CuboColumna(string nombre) { Nombre = nombre; } }
    /// <summary>
    /// Codigos holds one index per row into Etiquetas; ValoresEnteros is non-null only for integer
    /// source columns, runs parallel to Etiquetas, and its presence alone decides whether Tipo
    /// reports Entero or Texto.
    /// </summary>
    public sealed class CuboColumnaDimension : CuboColumna { public int[] Codigos { get; } public string[] Etiquetas { get; } public long[] ValoresEnteros { get; } public override CuboTipoColumna Tipo => ValoresEnteros == null ? CuboTipoColumna.Texto : CuboTipoColumna.Entero; internal CuboColumnaDimension(string nombre, int[] codigos, string[] etiquetas, long[] enteros) : base(nombre) { Codigos = codigos; Etiquetas = etiquetas; ValoresEnteros = enteros; } }
    public sealed class CuboColumnaNumero : CuboColumna { public double[] Valores { get; } public override CuboTipoColumna Tipo => CuboTipoColumna.Numero; internal CuboColumnaNumero(string nombre, double[] valores) : base(nombre) { Valores = valores; } }
    /// <summary>
    /// Dias holds DateOnly.DayNumber per row, or -1 where the row had no recognised date.
    /// </summary>
    public sealed class CuboColumnaFecha : CuboColumna { public int[] Dias { get; } public override CuboTipoColumna Tipo => CuboTipoColumna.Fecha; internal CuboColumnaFecha(string nombre, int[] dias) : base(nombre) { Dias = dias; } }

    // constructor de columna por esquema: el tipo CLR de la BD fija la columna

    internal abstract class CuboColumnaBuilder {
        protected readonly string Nombre;

        public abstract void Agregar(object valor);

        public abstract CuboColumna Construir();

        protected CuboColumnaBuilder(string nombre) {
            Nombre = nombre;
        }

        // tipos enteros y texto son dimensiones. DimensionBuilder maneja ambos casos.
        public static CuboColumnaBuilder Para(string nombre, Type tipo) {
            if(tipo == typeof(decimal) || tipo == typeof(double) || tipo == typeof(float))
                return new NumeroBuilder(nombre);
            if(tipo == typeof(DateTime) || tipo == typeof(DateOnly) || tipo == typeof(DateTimeOffset))
                return new FechaBuilder(nombre);
            bool entero = tipo == typeof(short) || tipo == typeof(int) || tipo == typeof(long) || tipo == typeof(byte);
            return new DimensionBuilder(nombre, entero);
        }

        private sealed class NumeroBuilder : CuboColumnaBuilder {
            private readonly List<double> _v = new(1024);

            public NumeroBuilder(string nombre) : base(nombre) {
            }

            public override void Agregar(object valor) {
                // A null value is stored as NaN so the column keeps exactly one slot per row.
                _v.Add(valor == null ? double.NaN : Convert.ToDouble(valor, CultureInfo.InvariantCulture));
            }

            public override CuboColumna Construir() {
                return new CuboColumnaNumero(Nombre, _v.ToArray());
            }
        }

        private sealed class FechaBuilder : CuboColumnaBuilder {
            private readonly List<int> _v = new(1024);

            public FechaBuilder(string nombre) : base(nombre) {
            }

            public override void Agregar(object valor) {
                // A DateTimeOffset contributes the date of its own clock time, not its UTC date;
                // null or any other type stores -1.
                _v.Add(valor is DateTime d ? DateOnly.FromDateTime(d).DayNumber :
                   valor is DateOnly o ? o.DayNumber :
                   valor is DateTimeOffset off ? DateOnly.FromDateTime(off.DateTime).DayNumber : -1);
            }

            public override CuboColumna Construir() {
                return new CuboColumnaFecha(Nombre, _v.ToArray());
            }
        }

        private sealed class DimensionBuilder : CuboColumnaBuilder {
            public const string SinDato = "(Sin dato)";
            private readonly List<int> _codigos;
            private readonly Dictionary<string, int> _dic;
            private readonly List<string> _etiquetas;
            private readonly bool _entero;

            public DimensionBuilder(string nombre, bool entero) : base(nombre) {
                _entero = entero;
                _codigos = new List<int>(1024);
                _dic = new Dictionary<string, int>(StringComparer.Ordinal);
                _etiquetas = new List<string>();
            }

            public override void Agregar(object valor) {
                // Labels are normalised before encoding: strings lose trailing blanks, bools
                // become Sí or No, formattable values use the invariant culture (3.5 gives "3.5",
                // 42 gives "42"), and null becomes SinDato.
                string etiqueta =
                  valor is string txt ? txt.TrimEnd() :
                  valor is bool b ? (b ? "Sí" : "No") :
                  valor is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) :
                  valor?.ToString()?.TrimEnd() ?? SinDato;
                // A blank string that trims to empty shares the SinDato code with nulls instead of
                // getting its own empty label.
                if(etiqueta.Length == 0)
                    etiqueta = SinDato;
                // Codes follow first appearance: rows "B", "A", "B" give labels [B, A] and codes
                // [0, 1, 0]; the ordinal comparer keeps "a" and "A" as distinct labels.
                if(!_dic.TryGetValue(etiqueta, out int codigo)) {
                    codigo = _etiquetas.Count;
                    _dic[etiqueta] = codigo;
                    _etiquetas.Add(etiqueta);
                }

                _codigos.Add(codigo);
            }

            public override CuboColumna Construir() {
                long[] enteros = null;
                // Each distinct label is parsed back to a long; a label that does not parse, such
                // as SinDato, stores long.MinValue in its slot.
                if(_entero) {
                    enteros = new long[_etiquetas.Count];
                    for(int i = 0; i < _etiquetas.Count; i++)
                        enteros[i] = long.TryParse(_etiquetas[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : long.MinValue;
                }

                return new CuboColumnaDimension(Nombre, _codigos.ToArray(), _etiquetas.ToArray(), enteros);
            }
        }
    }

    /// <summary>Cubos en memoria reusables entre corridas</summary>
    public sealed class CuboDatosCache {
        // Las entradas terminadas caducan tras 20 min sin uso.
        // El volumen de la cache está limitado.
        private static readonly TimeSpan Vencimiento = TimeSpan.FromMinutes(20);
        // Techo de entradas y de MBs: tras cada carga se liberan las de uso
        // mas antiguo
        private const int MaxEntradas = 12;
        /// <summary>
        /// The byte ceiling is 700 MiB, compared against the sum of BytesAprox over successfully
        /// loaded cubes only.
        /// </summary>
        private const long MaxBytes = 700L * 1024 * 1024;
        private readonly Dictionary<string, Entrada> _entradas = new(StringComparer.Ordinal);
        private readonly object _lock = new();

        /// <summary>Entrada en cache o nueva carga. La primera peticion de una clave la crea
        /// y inicia; las siguientes comparten su progreso</summary>
        public Entrada Obtener(string clave, bool recargar, Func<CuboProgreso, CancellationToken, Task<CuboDatos>> cargar, out bool existia) {
            lock(_lock) {
                // Expiry is lazy and happens only here, so idle entries stay in memory until the
                // next Obtener call.
                Purgar();
                // An entry that is still loading is reused as well, so concurrent callers share
                // one load; faulted or cancelled entries are never reused.
                if(!recargar && _entradas.TryGetValue(clave, out var actual) && !actual.Carga.IsFaulted && !actual.Carga.IsCanceled) {
                    actual.UltimoUso = DateTime.UtcNow;
                    existia = true;
                    return actual;
                }

                // una carga previa aún en curso para la misma clave se cancela
                if(_entradas.TryGetValue(clave, out var vieja) && !vieja.Carga.IsCompleted)
                    vieja.Cancelacion.Cancel();
                // Each new load gets its own progress object and cancellation source, which are
                // handed to the loader and exposed on the entry for callers.
                var progreso = new CuboProgreso();
                var cts = new CancellationTokenSource();
                var entrada = new Entrada {
                    Progreso = progreso,
                    Cancelacion = cts,
                    Carga = Task.Run(() => cargar(progreso, cts.Token))
                };
         
                // This overwrites any previous entry for the key, including a finished one when
                // recargar is set.
                _entradas[clave] = entrada;
                existia = false;
                // The continuation runs later on the thread pool and takes the lock itself; a
                // success trims the other entries, and a failure or cancellation removes the key.
                entrada.Carga.ContinueWith(t => {
                    lock(_lock) {
                        if(t.IsCompletedSuccessfully) {
                            Recortar(clave);
                            return;
                        }

                        // The reference check keeps a failed load from removing a newer entry that
                        // replaced it under the same key in the meantime.
                        if(_entradas.TryGetValue(clave, out var fallida) && ReferenceEquals(fallida, entrada))
                            _entradas.Remove(clave); // un fallo o cancelacion no queda cacheado
                    }
                }, TaskScheduler.Default);
                return entrada;
            }
        }

        /// <summary>
        /// Returns the entry in any state, or null, without purging or refreshing its last use.
        /// </summary>
        public Entrada Existente(string clave) {
            lock(_lock)
                return _entradas.GetValueOrDefault(clave);
        }

        /// <summary>Datos ya cargados de una clave, o null; renueva su ultimo uso</summary>
        public CuboDatos Buscar(string clave) {
            lock(_lock) {
                // Result is read only after a successful completion, so it never blocks or throws
                // here.
                if(_entradas.TryGetValue(clave, out var actual) && actual.Carga.IsCompletedSuccessfully) {
                    actual.UltimoUso = DateTime.UtcNow;
                    return actual.Carga.Result;
                }

                return null;
            }
        }

        /// <summary>Cancela la carga de una clave en vuelo y la retira. no-op si ya terminó</summary>
        public bool Cancelar(string clave) {
            lock(_lock) {
                // Returns false when the key is absent or its load has already finished; a
                // finished entry is left in the cache.
                if(!_entradas.TryGetValue(clave, out var actual) || actual.Carga.IsCompleted)
                    return false;
                actual.Cancelacion.Cancel();
                _entradas.Remove(clave);
                return true;
            }
        }

        /// <summary>Descarta todas las cargas de un cubo
        /// para que la siguiente consulta relea BD</summary>
        public int InvalidarCubo(string alias, string codigo) {
            // Keys are matched by the prefix alias|codigo| with codigo trimmed but alias not:
            // "ventas" and " 12 " give "ventas|12|", compared ignoring case.
            string prefijo = alias + "|" + codigo.Trim() + "|";
            lock(_lock) {
                // Keys are copied to a list first because removing from the dictionary while
                // enumerating it would throw.
                var claves = _entradas.Keys.Where(k => k.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach(var clave in claves) {
                    if(!_entradas[clave].Carga.IsCompleted)
                        _entradas[clave].Cancelacion.Cancel();
                    _entradas.Remove(clave);
                }

                return claves.Count;
            }
        }

        private void Purgar() {
            var limite = DateTime.UtcNow - Vencimiento;
            // Only completed entries expire; a load still in flight stays however long ago it
            // started.
            foreach(string clave in _entradas.Where(e => e.Value.UltimoUso < limite && e.Value.Carga.IsCompleted).Select(e => e.Key).ToList())
                _entradas.Remove(clave);
        }

        private void Recortar(string actual) {
            while(true) {
                // Bytes count only finished cubes, but the entry limit counts every entry,
                // including loads still in flight. Each pass evicts the least recently used
                // finished entry other than the one just loaded. With 13 loaded entries, one pass
                // removes the oldest and the next check returns. The loop ends early if nothing
                // else can be removed.
                var listas = _entradas.Where(e => e.Value.Carga.IsCompletedSuccessfully).ToList();
                long bytes = listas.Sum(e => e.Value.Carga.Result.BytesAprox);
                if(_entradas.Count <= MaxEntradas && bytes <= MaxBytes)
                    return;
                string elegida = listas.Where(e => e.Key != actual)
                  .OrderBy(e => e.Value.UltimoUso).Select(e => e.Key).FirstOrDefault();
                if(elegida == null)
                    return;
                _entradas.Remove(elegida);
            }
        }

        public sealed class Entrada {

            public ConcurrentDictionary<int, byte> Avisar { get; } = new();
            /// <summary>
            /// Set at creation and refreshed by Obtener hits and Buscar, always under the lock; it
            /// drives both idle expiry and eviction order.
            /// </summary>
            internal DateTime UltimoUso { get; set; } = DateTime.UtcNow;
            public required Task<CuboDatos> Carga { get; init; }
            public required CuboProgreso Progreso { get; init; }
            public required CancellationTokenSource Cancelacion { get; init; }
        }
    }
}
