using System.Data.Common;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using Comunes;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Services.Despliegue;

namespace SabioAPI.Services.Configuration;

// El configuracion.db de la carpeta de datos: la configuración viva del programa.
// Dos capas: Valores (lo vigente) y Cambios (quién, cuándo y de qué valor a cuál).
public sealed class ConfiguracionViva
{
    public const string Archivo = "configuracion.db";

    // La variable con la llave que cifra los secretos del archivo.
    // Sin ella los secretos se guardan en claro.
    public const string VariableLlave = "SABIO_LLAVE_MAESTRA";

    // La llave de antes: descifra lo cifrado con ella para recifrarlo con la actual.
    public const string VariableLlaveAnterior = "SABIO_LLAVE_MAESTRA_ANTERIOR";

    // Interruptor: con "off" la configuración viva queda apagada (Apagada).
    public const string VariableApagado = "SABIO_CONFIGURACION_VIVA";

    public const string ClaveVersion = "Sabio:VersionConfiguracion";

    // Cambios.Origen de lo importado de los archivos.
    public const string OrigenArchivo = "archivo";

    // Cambios.Origen de lo que graba Deshacer.
    public const string OrigenDeshacer = "deshacer";

    // Si un archivo deja de traer al menos tantas claves, y más de la mitad de las suyas,
    // Importar no las borra: casi seguro es un archivo equivocado, no una decisión.
    public const int MinimoParaFrenarBorrado = 20;

    // Un valor cifrado lleva este prefijo.
    private const string PrefijoCifrado = "v1:";

    // Tope de lo escrito en Cambios.Antes/Despues para lo que no es secreto.
    private const int MaxHistorial = 2000;

    // El candado entre procesos alrededor de Asegurar.
    private const string ArchivoCandado = ".configuracion.lock";

    // Las llaves AES-GCM, derivadas con SHA256 de las variables.
    private readonly string _ruta;
    private readonly byte[]? _llave;        // la actual: cifrar, y la primera probada
    private readonly byte[]? _llaveAnterior; // la que estaba: descifrar lo de antes

    // Lo que devuelve MotivoDePermisos cuando la API no puede escribir el archivo.
    private const string MensajePermisos =
        "La API no puede escribir " + Archivo + " en su carpeta de datos: revisá que el " +
        "usuario de la API (en Docker, app) pueda escribir en la carpeta. Mientras tanto " +
        "rigen los appsettings.";

    // Los códigos de SQLite que dicen que no se puede escribir o abrir el archivo.
    private const int SqliteSoloLectura = 8;
    private const int SqliteNoAbre = 14;
    private const int SqliteSinAutorizacion = 23;

    private static readonly TimeSpan EsperaCandado = TimeSpan.FromMinutes(1);

    // Las llaves salen de SABIO_LLAVE_MAESTRA y SABIO_LLAVE_MAESTRA_ANTERIOR.
    public ConfiguracionViva(string carpeta)
        : this(carpeta,
               Environment.GetEnvironmentVariable(VariableLlave),
               Environment.GetEnvironmentVariable(VariableLlaveAnterior))
    { }

    public ConfiguracionViva(string carpeta, string? llaveConfigurada, string? llaveAnterior = null)
    {
        Carpeta = carpeta;
        _ruta = Path.Combine(carpeta, Archivo);
        _llave = Derivar(llaveConfigurada);
        _llaveAnterior = Derivar(llaveAnterior);
    }

    public static bool Apagada =>
        string.Equals(Environment.GetEnvironmentVariable(VariableApagado)?.Trim(), "off", StringComparison.OrdinalIgnoreCase);

    public string Carpeta { get; }
    public string Ruta => _ruta;

    // Sin llave, los secretos se guardan en claro.
    public bool ConLlave => _llave != null;

    // Una clave es secreta según su último tramo (lo que sigue al último ':').
    public static bool EsSecreto(string clave)
    {
        // A key without ':' has LastIndexOf = -1, so the whole key is tested.
        string ultimo = clave[(clave.LastIndexOf(':') + 1)..];
        return ultimo.Contains("clave", StringComparison.OrdinalIgnoreCase)
            || ultimo.Contains("llave", StringComparison.OrdinalIgnoreCase)
            || ultimo.Contains("password", StringComparison.OrdinalIgnoreCase)
            || ultimo.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || ultimo.EndsWith("Pass", StringComparison.OrdinalIgnoreCase)
            || ultimo.EndsWith("Key", StringComparison.OrdinalIgnoreCase)
            || ultimo.EndsWith("Token", StringComparison.OrdinalIgnoreCase)
            || ultimo.EndsWith("Kek", StringComparison.OrdinalIgnoreCase)
            || ultimo.Contains("CuentaServicio", StringComparison.OrdinalIgnoreCase)
            || ultimo.Contains("ConnectionString", StringComparison.OrdinalIgnoreCase);
    }

    // Crea o migra el archivo bajo el candado de la carpeta y, con llave, cifra con la actual
    // lo que todavía no lo está.
    public void Asegurar()
    {
        using FileStream candado = CandadoDeArchivo.Tomar(
            Path.Combine(Carpeta, ArchivoCandado), EsperaCandado, out _);

        using var db = ConfiguracionVivaDb.Abrir(_ruta);

        // Una base con tablas pero sin migraciones aplicadas quedó de un migrate a medias: se recrea.
        var creador = db.GetService<IRelationalDatabaseCreator>();
        // Recreating deletes any existing data in that file; this runs only when no migration is
        // recorded at all.
        if (creador.Exists() && creador.HasTables() && !db.Database.GetAppliedMigrations().Any())
            db.Database.EnsureDeleted();

        db.Database.Migrate();
        DarPermisos();

        if (_llave == null) return;

        // Lo que está en claro o con la llave anterior, en Valores y en Cambios, pasa a la actual.
        int recifrados = 0;
        // AsEnumerable is needed because EsSecreto can't run in SQL. Values already encrypted with
        // the current key are skipped, so running Asegurar again rewrites nothing.
        foreach (var v in db.Valores.AsEnumerable().Where(v => EsSecreto(v.Clave) && v.Valor != null && v.Valor.Length > 0 && !CifradoConLaActual(v.Valor)))
            if (TryLeer(v, out string? plano)) { v.Valor = Cifrar(plano!); v.Cifrado = true; recifrados++; }
        foreach (var c in db.Cambios.AsEnumerable().Where(c => EsSecreto(c.Clave)))
        {
            recifrados += Recifrar(c.Antes, valor => c.Antes = valor);
            recifrados += Recifrar(c.Despues, valor => c.Despues = valor);
        }
        // Saves only when something was re-encrypted, so a normal start doesn't write.
        if (recifrados > 0) db.SaveChanges();
    }

    // La última versión de Cambios (0 si está vacío).
    public long Version()
    {
        using var db = ConfiguracionVivaDb.Abrir(_ruta);
        // The cast to long? makes Max over an empty table give null (then 0) instead of throwing.
        return db.Cambios.Max(c => (long?)c.Version) ?? 0;
    }

    // Lo vigente, descifrado: lo que no se puede descifrar queda fuera y se avisa.
    public Dictionary<string, string> Leer(bool avisar = true)
    {
        using var db = ConfiguracionVivaDb.Abrir(_ruta);

        // Keys are compared case-insensitively, matching how the other methods index Valores.
        var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int sinPoder = 0;

        foreach (var v in db.Valores.AsNoTracking())
        {
            if (TryLeer(v, out string? valor)) res[v.Clave] = valor!;
            else sinPoder++;
        }

        if (sinPoder > 0 && avisar)
            MyLogger.logger.Warning("Configuración: {Cantidad} secretos de {Archivo} no se pueden leer sin la llave maestra con la que se cifraron ({Variable}); rigen los de los appsettings.", sinPoder, Archivo, VariableLlave);

        return res;
    }

    // Las filas tal cual, sin descifrar.
    public List<ConfigValor> Datos()
    {
        using var db = ConfiguracionVivaDb.Abrir(_ruta);
        return [.. db.Valores.AsNoTracking()];
    }

    // Trae lo de los archivos: solo las claves cuyo valor en el archivo cambió desde la última vez
    // (ArchivoBase) pisan lo vigente. Lo que un archivo dejó de traer se borra, salvo que falte
    // demasiado de ese archivo o que alguno de sinDatos viniera sin datos: ahí no se borra nada.
    public ImportacionConfig Importar(IEnumerable<KeyValuePair<string, string>> archivos,
                                      string origen = OrigenArchivo, string? usuario = null,
                                      IReadOnlyCollection<string>? sinDatos = null)
    {
        var enArchivo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Duplicate keys differing only in case collapse, and the last one wins.
        foreach (var (clave, valor) in archivos) enArchivo[clave] = valor;

        using var db = ConfiguracionVivaDb.Abrir(_ruta);
        using var tx = db.Database.BeginTransaction();

        var bases = db.ArchivoBase.ToDictionary(b => b.Clave, StringComparer.OrdinalIgnoreCase);
        var valores = db.Valores.ToDictionary(v => v.Clave, StringComparer.OrdinalIgnoreCase);
        // Every addition, change and deletion in one import shares a single version number, so
        // Deshacer of that version reverts all of it.
        long aGrabar = (db.Cambios.Max(c => (long?)c.Version) ?? 0) + 1;
        var ahora = DateTime.UtcNow;
        int agregadas = 0, modificadas = 0, borradas = 0;

        foreach (var (clave, valor) in enArchivo)
        {
            string huella = Huella(valor);
            // An unchanged hash skips the key even if the stored value differs, so an edit made
            // through Grabar survives until the file itself changes that key.
            if (bases.TryGetValue(clave, out var anterior) && anterior.Huella == huella) continue; // el archivo no cambió esta clave

            // The new hash is recorded before the skips below, so a skipped key isn't reconsidered
            // on the next import unless the file changes it again.
            if (anterior is null) db.ArchivoBase.Add(bases[clave] = new ConfigArchivoBase { Clave = clave, Huella = huella });
            else anterior.Huella = huella;

            var existente = valores.GetValueOrDefault(clave);
            // An empty secret in the file leaves the stored one alone. The hash is still updated,
            // so the empty value is not retried.
            if (EsSecreto(clave) && valor.Length == 0 && !string.IsNullOrEmpty(existente?.Valor)) continue; // un secreto vacío en el archivo no pisa el guardado

            string? antes = null;
            // If the stored value can't be decrypted, antes stays null and the file value
            // overwrites it.
            if (existente is not null && TryLeer(existente, out antes) && antes == valor) continue;

            if (existente is null)
            {
                db.Valores.Add(valores[clave] = Nuevo(clave, valor, aGrabar, ahora, origen, usuario));
                agregadas++;
            }
            else
            {
                Poner(existente, valor, aGrabar, ahora, origen, usuario);
                modificadas++;
            }
            // For a new key Antes is null, which marks the row as added when reading Cambios.
            db.Cambios.Add(Cambio(clave, existente is null ? null : antes, valor, aGrabar, ahora, origen, usuario));
        }

        var porArchivo = bases.Values.ToLookup(b => ConfiguracionEsquema.ArchivoDe(b.Clave));
        // One file in sinDatos that has keys in ArchivoBase holds back deletions for every file,
        // not only its own group.
        bool frenarTodo = sinDatos != null && sinDatos.Any(porArchivo.Contains);
        int frenadas = 0;
        foreach (var grupo in porArchivo)
        {
            var quitadas = grupo.Where(b => !enArchivo.ContainsKey(b.Clave)).ToList();
            // Deletions are held back only when both conditions hold. For example, 20 missing out
            // of 30 gives 20 >= 20 and 40 > 30, so nothing from that file is deleted. 20 missing
            // out of 50 fails the half test, so those 20 are deleted. 19 missing out of 19 is
            // below the minimum and is deleted too.
            if (frenarTodo || quitadas.Count >= MinimoParaFrenarBorrado && quitadas.Count * 2 > grupo.Count())
            {
                // Counts only held-back keys that still have a current value; keys known only to
                // ArchivoBase are not counted.
                frenadas += quitadas.Count(b => valores.ContainsKey(b.Clave));
                continue;
            }

            foreach (var quitada in quitadas)
            {
                db.ArchivoBase.Remove(quitada);
                // The ArchivoBase row goes even when the value was already gone, so the key counts
                // as new if the file brings it back.
                if (!valores.Remove(quitada.Clave, out var borrado)) continue;
                // If a secret can't be decrypted, the deletion still happens and the history
                // records a null Antes.
                TryLeer(borrado, out string? antes);
                db.Valores.Remove(borrado);
                db.Cambios.Add(Cambio(borrado.Clave, antes, null, aGrabar, ahora, origen, usuario));
                borradas++;
            }
        }

        db.SaveChanges();
        tx.Commit();

        return new ImportacionConfig(agregadas, modificadas, borradas, frenadas);
    }

    // Lo que se aplicó la última vez de cada clave: clave → huella.
    public Dictionary<string, string> Aplicados()
    {
        using var db = ConfiguracionVivaDb.Abrir(_ruta);
        var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in db.Aplicados.AsNoTracking())
            res[a.Clave] = a.Huella;
        return res;
    }

    public void Marcar(IReadOnlyDictionary<string, string> marcas)
    {
        using var db = ConfiguracionVivaDb.Abrir(_ruta);
        using var tx = db.Database.BeginTransaction();

        var existentes = new Dictionary<string, ConfigAplicado>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in db.Aplicados) existentes[a.Clave] = a;

        var ahora = DateTime.UtcNow;
        foreach (var (clave, huella) in marcas)
            if (existentes.TryGetValue(clave, out var fila)) { fila.Huella = huella; fila.Fecha = ahora; }
            else db.Aplicados.Add(new ConfigAplicado { Clave = clave, Huella = huella, Fecha = ahora });

        db.SaveChanges();
        tx.Commit();
    }

    // Graba los cambios como una versión nueva (Valor null borra). Con versionEsperada, si otro
    // grabó antes, falla con ConflictoConfiguracionException. Sin nada distinto devuelve la actual.
    public long Grabar(IReadOnlyCollection<CambioConfig> cambios, long? versionEsperada, string origen, string? usuario)
    {
        using var db = ConfiguracionVivaDb.Abrir(_ruta);
        using var tx = db.Database.BeginTransaction();

        long actual = db.Cambios.Max(c => (long?)c.Version) ?? 0;
        // The version is read inside the transaction, so two writers with the same versionEsperada
        // can't both pass.
        if (versionEsperada.HasValue && versionEsperada.Value != actual)
            throw new ConflictoConfiguracionException(actual);

        var valores = new Dictionary<string, ConfigValor>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in db.Valores) valores[v.Clave] = v;

        long aGrabar = actual + 1;
        var ahora = DateTime.UtcNow;
        bool cambiado = false;
        foreach (var cambio in cambios)
        {
            valores.TryGetValue(cambio.Clave, out var existente);
            string? antes = null;
            if (existente is not null && TryLeer(existente, out var valorAntes)) antes = valorAntes;

            if (cambio.Valor is null)
            {
                if (existente is null) continue; // borrar lo que no está: no es acá
                db.Valores.Remove(existente);
                valores.Remove(cambio.Clave);
            }
            else if (existente is null)
                db.Valores.Add(valores[cambio.Clave] = Nuevo(cambio.Clave, cambio.Valor, aGrabar, ahora, origen, usuario));
            else if (antes == cambio.Valor) continue; // mismo valor: sin rondas vacías y sin mentira en Cambios
            else Poner(existente, cambio.Valor, aGrabar, ahora, origen, usuario);

            // Uses the stored spelling of the key, so the history matches Valores when the
            // caller's casing differs.
            db.Cambios.Add(Cambio(existente?.Clave ?? cambio.Clave, antes, cambio.Valor, aGrabar, ahora, origen, usuario));
            cambiado = true;
        }

        // Returns without commit; disposing the transaction writes nothing and no version number
        // is used.
        if (!cambiado) return actual;
        db.SaveChanges();
        tx.Commit();

        return aGrabar;
    }

    // Vuelve a poner lo que había antes de la versión dada, como una versión nueva. Lo cifrado
    // que no se puede descifrar queda en sinRestaurar.
    public DeshacerConfig Deshacer(long version, string usuario)
    {
        List<ConfigCambio> cambios;
        using (var db = ConfiguracionVivaDb.Abrir(_ruta))
            cambios = [.. db.Cambios.AsNoTracking().Where(c => c.Version == version).OrderByDescending(c => c.Id)];

        var aPoner = new Dictionary<string, CambioConfig>(StringComparer.OrdinalIgnoreCase);
        var sinRestaurar = new List<string>();
        foreach (var cambio in cambios)
        {
            // A null Antes is kept and passed to Grabar, so keys added by that version are
            // deleted.
            if (!TryLeerHistorial(cambio.Clave, cambio.Antes, out string? valor)) { sinRestaurar.Add(cambio.Clave); continue; }
            aPoner[cambio.Clave] = new CambioConfig(cambio.Clave, valor);
        }

        // Passing null skips the conflict check: the undo applies on top of whatever is current.
        long nueva = Grabar(aPoner.Values, null, OrigenDeshacer, usuario);
        // If nothing differs from current, nueva is the current version and nothing is written.
        return new DeshacerConfig(nueva, aPoner.Count, sinRestaurar);
    }

    // Los últimos cambios, de la versión más nueva a la más vieja, opcionalmente por prefijo de clave.
    public List<ConfigCambio> Historial(int maximo, string? prefijo = null)
    {
        using var db = ConfiguracionVivaDb.Abrir(_ruta);
        IQueryable<ConfigCambio> consulta = db.Cambios.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(prefijo))
            consulta = consulta.Where(c => c.Clave.StartsWith(prefijo));
        return [.. consulta.OrderByDescending(c => c.Version).ThenBy(c => c.Clave).Take(maximo)];
    }

    // Copia consistente del archivo vivo (el backup de SQLite).
    public void CopiarA(string destino)
    {
        // ReadOnly leaves the live file untouched, and Pooling=False releases both files when the
        // connections are disposed.
        using var origen = new SqliteConnection($"Data Source={_ruta};Mode=ReadOnly;Pooling=False");
        using var copia = new SqliteConnection($"Data Source={destino};Pooling=False");
        origen.Open();
        copia.Open();
        // The SQLite backup copies a consistent snapshot even while the file is being written.
        origen.BackupDatabase(copia);
    }

    // El aviso para cuando el error (o alguno de sus internos) viene de no poder escribir
    // el archivo; null si no.
    public static string? MotivoDePermisos(Exception ex)
    {
        if (ex is UnauthorizedAccessException)
            return MensajePermisos;

        if (ex is SqliteException { SqliteErrorCode: SqliteSoloLectura or SqliteNoAbre or SqliteSinAutorizacion })
            return MensajePermisos;

        // Walks InnerException down to the deepest one, since EF Core wraps the SqliteException.
        return ex.InnerException is { } inner ? MotivoDePermisos(inner) : null;
    }

    // --- lo privado ---

    // Fuera de Windows, el archivo y sus -wal/-shm quedan de lectura y escritura para el usuario y su grupo.
    private void DarPermisos()
    {
        if (OperatingSystem.IsWindows()) return;

        const UnixFileMode todos = UnixFileMode.UserRead | UnixFileMode.UserWrite
                                 | UnixFileMode.GroupRead | UnixFileMode.GroupWrite;
        foreach (string ruta in new[] { _ruta, _ruta + "-wal", _ruta + "-shm" })
        {
            try
            {
                // Sets the mode only when it differs, so a run that can't change modes has
                // nothing to fail on when it is already right.
                if (File.Exists(ruta) && File.GetUnixFileMode(ruta) != todos)
                    File.SetUnixFileMode(ruta, todos);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // sin permiso para cambiarlos: quedan como están
            }
        }
    }

    private ConfigValor Nuevo(string clave, string valor, long version, DateTime ahora, string origen, string? usuario)
    {
        var v = new ConfigValor { Clave = clave };
        Poner(v, valor, version, ahora, origen, usuario);
        return v;
    }

    // Con llave, un secreto no vacío se guarda cifrado.
    private void Poner(ConfigValor v, string valor, long version, DateTime ahora, string origen, string? usuario)
    {
        // Empty secrets stay in clear, so with a key every non-empty secret carries Cifrado =
        // true.
        bool cifrar = _llave != null && EsSecreto(v.Clave) && valor.Length > 0;
        v.Valor = cifrar ? Cifrar(valor) : valor;
        v.Cifrado = cifrar;
        v.Version = version;
        v.Fecha = ahora;
        v.Origen = origen;
        v.Usuario = usuario;
    }

    private ConfigCambio Cambio(string clave, string? antes, string? despues, long version, DateTime ahora, string origen, string? usuario)
    {
        bool secreto = EsSecreto(clave);
        return new ConfigCambio
        {
            Clave = clave,
            Antes = ParaHistorial(antes, secreto),
            Despues = ParaHistorial(despues, secreto),
            Version = version,
            Fecha = ahora,
            Origen = origen,
            Usuario = usuario
        };
    }

    // Lo que no es secreto se recorta a MaxHistorial; los secretos van cifrados si hay llave.
    private string? ParaHistorial(string? valor, bool secreto)
    {
        if (valor == null) return null;
        // Only non-secrets are cut, e.g. a 2500-character value keeps its first 2000. A secret is
        // never cut, because a cut ciphertext could not be decrypted.
        if (!secreto) return valor.Length <= MaxHistorial ? valor : valor[..MaxHistorial];
        return _llave == null || valor.Length == 0 ? valor : Cifrar(valor);
    }

    private bool TryLeerHistorial(string clave, string? guardado, out string? valor)
    {
        valor = guardado;
        // Non-secrets, nulls and secrets stored in clear come back as stored; only "v1:" values
        // are decrypted.
        if (guardado == null || !EsSecreto(clave) || !guardado.StartsWith(PrefijoCifrado, StringComparison.Ordinal))
            return true;

        // The current key is tried first, then the previous one.
        foreach (byte[]? llave in new[] { _llave, _llaveAnterior })
            if (llave != null && TryDescifrar(llave, guardado, out valor)) return true;

        valor = null;
        return false;
    }

    // Pasa a la llave actual lo que está en claro o con la anterior; devuelve cuántos cambió (0 o 1).
    private int Recifrar(string? guardado, Action<string> poner)
    {
        if (string.IsNullOrEmpty(guardado) || CifradoConLaActual(guardado)) return 0;

        string? plano = guardado;
        // A "v1:" value that neither key opens is left as it is and counts 0.
        if (guardado.StartsWith(PrefijoCifrado, StringComparison.Ordinal)
            && (_llaveAnterior == null || !TryDescifrar(_llaveAnterior, guardado, out plano)))
            return 0;

        poner(Cifrar(plano!));
        return 1;
    }

    private bool TryLeer(ConfigValor v, out string? valor)
    {
        valor = v.Valor;
        // A row not marked Cifrado is returned as stored, even when it is a secret.
        if (!v.Cifrado || v.Valor == null) return true;

        foreach (byte[]? llave in new[] { _llave, _llaveAnterior })
            if (llave != null && TryDescifrar(llave, v.Valor, out valor)) return true;

        valor = null;
        return false;
    }

    /// <summary>
    /// Only valid when a key exists; callers reach it after Asegurar returns early without one.
    /// </summary>
    private bool CifradoConLaActual(string guardado) => TryDescifrar(_llave!, guardado, out _);

    // --- el cifrado ---

    // "v1:" + base64(nonce | tag | cifrado), AES-GCM con la llave actual.
    private string Cifrar(string texto)
    {
        byte[] plano = Encoding.UTF8.GetBytes(texto);
        // A fresh random nonce per call (12 bytes, with a 16-byte tag) means the same secret never
        // encrypts the same way twice. So "abc" becomes 3 + 12 + 16 = 31 bytes, 44 base64
        // characters after "v1:".
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        byte[] cifrado = new byte[plano.Length];
        using var aes = new AesGcm(_llave!, tag.Length);
        aes.Encrypt(nonce, plano, cifrado, tag);

        byte[] junto = [.. nonce, .. tag, .. cifrado];
        return PrefijoCifrado + Convert.ToBase64String(junto);
    }

    private static bool TryDescifrar(byte[] llave, string guardado, out string? texto)
    {
        texto = null;
        if (!guardado.StartsWith(PrefijoCifrado, StringComparison.Ordinal)) return false;

        try
        {
            byte[] datos = Convert.FromBase64String(guardado[PrefijoCifrado.Length..]);
            int largoNonce = AesGcm.NonceByteSizes.MaxSize;
            int largoTag = AesGcm.TagByteSizes.MaxSize;
            // Anything shorter than nonce plus tag is not one of ours. An empty ciphertext with a
            // valid tag decrypts to "".
            if (datos.Length < largoNonce + largoTag) return false;

            byte[] plano = new byte[datos.Length - largoNonce - largoTag];
            using var aes = new AesGcm(llave, largoTag);
            // The spans follow the nonce | tag | ciphertext layout written by Cifrar.
            aes.Decrypt(datos.AsSpan(0, largoNonce), datos.AsSpan(largoNonce + largoTag), datos.AsSpan(largoNonce, largoTag), plano);
            texto = Encoding.UTF8.GetString(plano);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Blank or whitespace gives no key. Trim means surrounding spaces in the variable don't change
    /// the key, and the fixed prefix keeps this key distinct from a plain SHA256 of the same text.
    /// </summary>
    private static byte[]? Derivar(string? llave) =>
        string.IsNullOrWhiteSpace(llave)
            ? null
            : SHA256.HashData(Encoding.UTF8.GetBytes("sabio-configuracion|" + llave.Trim()));

    /// <summary>
    /// Uppercase hex of SHA256, 64 characters, compared exactly against ArchivoBase.Huella.
    /// </summary>
    private static string Huella(string valor) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(valor)));
}
