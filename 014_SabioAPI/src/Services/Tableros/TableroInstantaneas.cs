using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;
/// <summary>Datos ejecutados de cada página del tablero y estado de su fotografía.</summary>
public sealed class TableroInstantaneas
{
    /// <summary>Memoria máxima reservada por el tablero; se conservan las fotografías usadas más recientemente.</summary>
    private const long MaxBytes = 600L * 1024 * 1024;

    /// <summary>Raíz de las fotografías.</summary>
    private static string Raiz()
    {
        return Path.Combine(FuncionesComunes.PUBLIC_PATH, "tableros");
    }

    /// <summary>Convierte un texto procedente de URL en un nombre de carpeta seguro.</summary>
    private static string Seguro(string texto)
    {
        // Every character except letters, digits, '-' and '_' becomes '_', so separators and ".."
        // cannot leave the root. For example, "a/../b" becomes "a____b".
        return string.Concat(texto.Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
    }

    /// <summary>Clave de memoria: una página se identifica por sesión, tablero y pestaña.</summary>
    private static string Clave(string alias, string codigo, string pagina)
    {
        return $"{alias}|{codigo}|{pagina}";
    }

    /// <summary>Ruta de la fotografía o del estado de una página.</summary>
    private static string Ruta(string alias, string codigo, string pagina, string extension)
    {
        // The alias is lower-cased so sessions that differ only in case share one folder, matching
        // the case-insensitive memory keys. Distinct names that sanitize to the same text also
        // share a path.
        return Path.Combine(Raiz(), Seguro(alias.ToLowerInvariant()), Seguro(codigo), Seguro(pagina) + extension);
    }

    /// <summary>Datos ejecutados de una página, si ya se ha cargado alguna vez.</summary>
    public CuboDatos Datos(string alias, string codigo, string pagina)
    {
        string clave = Clave(alias, codigo, pagina);
        if (_memoria.TryGetValue(clave, out EnMemoria guardado))
        {
            guardado.UltimoUso = DateTime.UtcNow;
            return guardado.Datos;
        }
        // A disk hit is cached through Recordar, which may evict other pages. A miss returns null,
        // so the declared non-null return type is not upheld.
        CuboDatos? datos = TableroInstantaneaArchivo.Leer(Ruta(alias, codigo, pagina, ".snap"));
        if (datos != null)
        {
            // Loading from disk counts as a fresh use, because EnMemoria starts with UltimoUso set
            // to now.
            Recordar(clave, datos);
        }
        return datos;
    }

    /// <summary>Estado de refresco de una página; se lee del disco la primera vez y luego se recuerda.</summary>
    public Estado LeerEstado(string alias, string codigo, string pagina)
    {
        // GetOrAdd may run the factory more than once under contention, but only one Estado is
        // kept per key. Every caller then mutates that same shared instance, which is why
        // GrabarEstado locks on it while serializing.
        return _estados.GetOrAdd(Clave(alias, codigo, pagina), _ =>
        {
            string ruta = Ruta(alias, codigo, pagina, ".json");
            try
            {
                return File.Exists(ruta)
                    ? JsonSerializer.Deserialize<Estado>(File.ReadAllText(ruta), Json) ?? new Estado()
                    : new Estado();
            }
            catch (Exception error) when (error is IOException || error is JsonException)
            {
                return new Estado();
            }
        });
    }

    /// <summary>Guarda una fotografía nueva y anota cuándo y con qué huella se hizo.</summary>
    public void Guardar(string alias, string codigo, string pagina, CuboDatos datos, string huella, DateTime fecha)
    {
        TableroInstantaneaArchivo.Escribir(Ruta(alias, codigo, pagina, ".snap"), datos);
        // The file is written before the memory entry, so a write failure propagates before memory
        // or state claim a snapshot that is not on disk.
        Recordar(Clave(alias, codigo, pagina), datos);
        Estado estado = LeerEstado(alias, codigo, pagina);
        estado.Fecha = fecha;
        estado.Filas = datos.Filas;
        estado.Ms = datos.MsCarga;
        estado.Huella = huella;
        // Un refresco correcto tapa el error anterior.
        estado.Error = null;
        estado.FechaError = null;
        GrabarEstado(alias, codigo, pagina, estado);
    }

    /// <summary>Anota un refresco fallido sin tirar la fotografía anterior.</summary>
    public void GuardarError(string alias, string codigo, string pagina, string error, string huella, DateTime fecha)
    {
        Estado estado = LeerEstado(alias, codigo, pagina);
        estado.Error = error;
        estado.FechaError = fecha;
        // Si hay fotografía se conserva su huella: al cambiar los filtros volverá a cargarse sola.
        // Si solo hay error, una huella inventada impide reintentarlo hasta que pase el periodo.
        if (estado.Fecha == null || estado.Huella != huella)
        {
            estado.Huella = "error:" + huella;
        }
        GrabarEstado(alias, codigo, pagina, estado);
    }

    /// <summary>Recuerda cuándo se consultó la página por última vez.</summary>
    public void MarcarVista(string alias, string codigo, string pagina, DateTime ahora)
    {
        Estado estado = LeerEstado(alias, codigo, pagina);
        estado.UltimaVista = ahora;
        // El disco se toca como mucho cada cierto tiempo: la caducidad solo necesita días.
        string clave = Clave(alias, codigo, pagina);
        // Example: views at 10:00, 10:05 and 10:12 write to disk at 10:00 and 10:12 only.
        // UltimaVista in memory is still updated every time.
        if (_visitasGrabadas.TryGetValue(clave, out DateTime ultima) && ahora - ultima < GrabarVisitaCada)
        {
            return;
        }
        _visitasGrabadas[clave] = ahora;
        GrabarEstado(alias, codigo, pagina, estado);
    }

    /// <summary>Marca una página como refrescándose; false si ya lo está (evita duplicar).</summary>
    public bool Empezar(string alias, string codigo, string pagina)
    {
        // Returns false when the key is already present, so only one refresh per page runs at a
        // time. The caller must call Terminar on every path, or the page stays "in progress".
        return _enCurso.TryAdd(Clave(alias, codigo, pagina), 0);
    }

    /// <summary>Quita la marca de refresco de una página.</summary>
    public void Terminar(string alias, string codigo, string pagina)
    {
        _enCurso.TryRemove(Clave(alias, codigo, pagina), out _);
    }

    /// <summary>True si la página se está refrescando ahora mismo.</summary>
    public bool EnCurso(string alias, string codigo, string pagina)
    {
        return _enCurso.ContainsKey(Clave(alias, codigo, pagina));
    }

    /// <summary>Borra del disco y de la memoria todo lo que se sabe de un tablero.</summary>
    public void Borrar(string alias, string codigo)
    {
        string prefijo = alias + "|" + codigo + "|";
        // The memory maps compare keys case-insensitively, matching the lower-cased alias used for
        // the folder. _pruebas compares ordinally, so its prefix must match with exact case.
        foreach (string clave in _memoria.Keys.Where(k => k.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _memoria.TryRemove(clave, out _);
        }
        foreach (string clave in _estados.Keys.Where(k => k.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _estados.TryRemove(clave, out _);
        }
        foreach (string clave in _visitasGrabadas.Keys.Where(k => k.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _visitasGrabadas.TryRemove(clave, out _);
        }
        foreach (string clave in _pruebas.Keys.Where(k => k.StartsWith(prefijo, StringComparison.Ordinal)).ToList())
        {
            _pruebas.TryRemove(clave, out _);
        }
        string carpeta = Path.Combine(Raiz(), Seguro(alias.ToLowerInvariant()), Seguro(codigo));
        try
        {
            if (Directory.Exists(carpeta))
            {
                // Deletes every .snap and .json file of the dashboard in one go. A failure is only
                // logged, so the memory entries are gone even if the files remain.
                Directory.Delete(carpeta, recursive: true);
            }
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(error, "Tableros · no se pudo borrar la carpeta {Carpeta}", carpeta);
        }
    }

    /// <summary>Vida de las fotografías hechas con filtros distintos a los guardados.</summary>
    private static readonly TimeSpan VidaPrueba = TimeSpan.FromMinutes(30);
    private readonly ConcurrentDictionary<string, (CuboDatos Datos, DateTime Hasta)> _pruebas = new(StringComparer.Ordinal);

    /// <summary>Fotografía de prueba con una huella, si sigue viva.</summary>
    public CuboDatos? Prueba(string alias, string codigo, string huella)
    {
        string clave = $"{alias}|{codigo}|{huella}";
        // An expired entry is removed on read, so a stale fingerprint never returns old data.
        if (_pruebas.TryGetValue(clave, out var prueba) && prueba.Hasta > DateTime.UtcNow)
        {
            return prueba.Datos;
        }
        _pruebas.TryRemove(clave, out _);
        return null;
    }

    /// <summary>Guarda una fotografía de prueba durante un rato.</summary>
    public void GuardarPrueba(string alias, string codigo, string huella, CuboDatos datos)
    {
        // Expired test snapshots are purged only when a new one is saved. Without this sweep,
        // entries that are never read again would stay forever.
        foreach (var antigua in _pruebas)
        {
            if (antigua.Value.Hasta <= DateTime.UtcNow)
            {
                _pruebas.TryRemove(antigua.Key, out _);
            }
        }
        _pruebas[$"{alias}|{codigo}|{huella}"] = (datos, DateTime.UtcNow.Add(VidaPrueba));
    }

    /// <summary>Con qué se responde: "ok", "error", "cargando", "dormido" o "sin_datos".</summary>
    public static TableroEstadoPaginaDTO Dto(Estado e, bool actualizando, DateTime? proxima, bool dormido)
    {
        // "Sin datos" solo si no hay fotografía: la que ya se ve solo se refresca por debajo.
        // "dormido": el tablero se durmió y no se ha vuelto a entrar a él.
        string estado = e.Fecha == null
            ? (actualizando ? "cargando" : e.Error != null ? "error" : "sin_datos")
            : dormido
                ? "dormido"
                : (e.Error != null && e.FechaError > e.Fecha) ? "error" : "ok";

        return new TableroEstadoPaginaDTO
        {
            Estado = estado,
            Fecha = e.Fecha,
            Filas = e.Filas,
            Ms = e.Ms,
            Proxima = proxima,
            Actualizando = actualizando,
            Error = e.Error != null && (e.Fecha == null || e.FechaError > e.Fecha) ? e.Error : null,
            FechaError = e.FechaError
        };
    }

    /// <summary>Graba en disco el estado de una página.</summary>
    private void GrabarEstado(string alias, string codigo, string pagina, Estado estado)
    {
        string ruta = Ruta(alias, codigo, pagina, ".json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // Locks the shared Estado so a concurrent Guardar, GuardarError or MarcarVista cannot
            // change its fields halfway through serialization.
            lock (estado)
            {
                File.WriteAllText(ruta, JsonSerializer.Serialize(estado, Json));
            }
        }
        catch (IOException error)
        {
            MyLogger.logger.Warning(error, "Tableros · no se pudo grabar el estado {Ruta}", ruta);
        }
    }

    private readonly ConcurrentDictionary<string, EnMemoria> _memoria = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Estado> _estados = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _visitasGrabadas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan GrabarVisitaCada = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, byte> _enCurso = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Opciones de lectura y escritura del estado.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Estado de refresco de una página.</summary>
    public sealed class Estado
    {
        /// <summary>Cuándo se obtuvo la fotografía vigente; null si nunca ha habido una.</summary>
        public DateTime? Fecha { get; set; }

        /// <summary>Filas de la fotografía vigente.</summary>
        public int Filas { get; set; }

        /// <summary>Tiempo ejecutando la página la última vez que se tuvieron datos.</summary>
        public long Ms { get; set; }

        /// <summary>Huella de los filtros con los que se obtuvo la fotografía.</summary>
        public string? Huella { get; set; }

        /// <summary>Mensaje del último refresco fallido, si lo hubo.</summary>
        public string? Error { get; set; }

        /// <summary>Cuándo ocurrió el último error.</summary>
        public DateTime? FechaError { get; set; }

        /// <summary>Última vez que alguien consultó la página; null si nunca.</summary>
        public DateTime? UltimaVista { get; set; }
    }
    /// <summary>Fotografía recordada en memoria y cuándo se usó por última vez.</summary>
    private sealed class EnMemoria
    {
        /// <summary>Datos ejecutados de la página.</summary>
        public required CuboDatos Datos { get; init; }

        /// <summary>Última vez que se entregó esta fotografía.</summary>
        public DateTime UltimoUso { get; set; } = DateTime.UtcNow;
    }
    /// <summary>Recuerda una fotografía y expulsa las menos usadas mientras el total supere el límite.</summary>
    private void Recordar(string clave, CuboDatos datos)
    {
        // Holds _lock so two concurrent saves cannot each compute a total and both evict, or both
        // skip eviction. Readers in Datos still touch _memoria without the lock, which is why it
        // is a ConcurrentDictionary.
        lock (_lock)
        {
            _memoria[clave] = new EnMemoria { Datos = datos };
            long total = _memoria.Values.Sum(m => m.Datos.BytesAprox);
            // Evicts least recently used entries first, skipping the entry just stored, until the
            // summed BytesAprox fits MaxBytes. If the new entry alone exceeds the limit, every
            // other entry is dropped and the total can stay above 600 MiB.
            foreach ((string otra, EnMemoria guardado) in _memoria.OrderBy(x => x.Value.UltimoUso).ToList())
            {
                if (total <= MaxBytes)
                {
                    break;
                }
                if (otra == clave)
                {
                    continue;
                }
                // Another thread may already have removed this key through Borrar, so the size is
                // subtracted only when this call did the removal.
                if (_memoria.TryRemove(otra, out EnMemoria? _))
                {
                    total -= guardado.Datos.BytesAprox;
                }
            }
        }
    }
}
