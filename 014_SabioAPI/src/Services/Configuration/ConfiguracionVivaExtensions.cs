using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;

namespace SabioAPI.Services.Configuration;

/// <summary>
/// Una fuente que lee del ConfiguracionViva. Lo que va después entre los
/// proveedores manda, así que esta fuente se pone última.
/// </summary>
public sealed class ConfiguracionVivaSource : IConfigurationSource
{
    private string _carpeta;
    private IReadOnlyList<string> _archivos;

    /// <summary>Me guarda dónde están y qué archivos leer.</summary>
    public ConfiguracionVivaSource(string carpeta, IReadOnlyList<string> archivos) =>
        (_carpeta, _archivos) = (carpeta, archivos);

    /// <summary>Lo pide el builder: devuelve el proveedor sin leer nada todavía.</summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder) =>
        new ConfiguracionVivaProvider(_carpeta, _archivos);
}

/// <summary>
/// El proveedor: importa los JSON al ConfiguracionViva al leerse, después
/// pone al día la base y escribe el espejo si falta algún archivo, y entrega
/// los valores descifrados. Vigila los JSON y la versión de la base: ante
/// un cambio en cualquiera de los dos se pone al día solo.
/// </summary>
public sealed class ConfiguracionVivaProvider : ConfigurationProvider, IDisposable
{
    /// <summary>Cada cuánto volver a mirar la versión de la base.</summary>
    private static readonly TimeSpan CadaCuanto = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Cuánto esperar el candado de arranque cuando otro proceso lo tiene.
    /// </summary>
    private static readonly TimeSpan EsperaCandado = TimeSpan.FromMinutes(1);

    private const string ArchivoCandado = ".configuracion-arranque.lock";

    private readonly string _carpeta;
    private readonly IReadOnlyList<string> _nombres;
    private readonly IConfigurationRoot _archivos;
    private bool _sinBorrarAvisado;
    private ConfiguracionViva _base;
    private Timer _reloj;
    private IDisposable _aviso;
    private bool _fallando;
    private readonly object _candado = new();
    private long _version = -1;

    /// <summary>Me guarda dónde está todo y arma la vista de los archivos sin todavía importarlos.</summary>
    public ConfiguracionVivaProvider(string carpeta, IReadOnlyList<string> archivos)
    {
        _carpeta = carpeta;
        _nombres = archivos;
        // Setting the base path makes relative file names resolve against the configuration folder
        // instead of the process directory.
        IConfigurationBuilder constructor = new ConfigurationBuilder().SetBasePath(carpeta);
        foreach (string archivo in archivos)
            constructor.AddJsonTolerante(archivo);
        _archivos = constructor.Build();
    }

    /// <summary>La configuración aplanada de un proveedor con los nulos afuera.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Aplanar(IConfiguration configuracion) =>
        configuracion.AsEnumerable()
                     .Where(kv => kv.Value is not null)
                     .Select(kv => KeyValuePair.Create(kv.Key, kv.Value));

    /// <summary>
    /// Prepara la base, importa los JSON bajo el candado de arranque, la pone
    /// al día y entrega sus datos; después arranca la vigilancia de los
    /// archivos y de la versión.
    /// </summary>
    public override void Load()
    {
        // When the feature is switched off, the data is left empty so that earlier providers, such
        // as the appsettings files, decide every value.
        if (ConfiguracionViva.Apagada)
        {
            Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return;
        }
        lock (_candado)
        {
            try
            {
                // The database wrapper is created on the first load and reused by later reloads
                // and the watchers.
                ConfiguracionViva base_ = _base ??= new ConfiguracionViva(_carpeta);
                base_.Asegurar();
                // A file lock on the folder keeps several processes from importing and updating
                // the same database at once. Each process waits up to one minute for the lock.
                using (SabioAPI.Services.Despliegue.CandadoDeArchivo.Tomar(
                    Path.Combine(_carpeta, ArchivoCandado), EsperaCandado, out _))
                {
                    Importar(base_);
                    PonerAlDia(base_);
                }
                // The version is read only after the import and update, so the delivered data and
                // the stored version describe the same state.
                _version = base_.Version();
                Data = Datos(base_, _version);
                _fallando = false;
            }
            catch (Exception ex)
            {
                // On failure the data is emptied so that a partial or stale read never overrides
                // the earlier providers.
                Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _version = -1;
                Avisar(ex);
            }
            finally
            {
                // The ??= ensures repeated calls to Load never register a second file watcher or
                // start a second timer.
                _aviso ??= ChangeToken.OnChange(_archivos.GetReloadToken, AlGuardarseUnArchivo);
                _reloj ??= new Timer(_ => Revisar(), null, CadaCuanto, CadaCuanto);
            }
        }
    }

    /// <summary>Al guardarse un JSON lo vuelve a importar y revisa la versión.</summary>
    private void AlGuardarseUnArchivo()
    {
        lock (_candado)
        {
            try
            {
                if (_base is not null)
                    Importar(_base);
            }
            catch (Exception ex)
            {
                Avisar(ex);
            }
        }
        // This runs after the lock is released. Revisar takes the lock itself and raises OnReload
        // outside it.
        Revisar();
    }

    /// <summary>
    /// Importa los JSON a la base. Los archivos que no dieron ningún dato se
    /// pasan como incompletos; si a los archivos les faltan datos que la base
    /// tiene, se avisa una sola vez hasta que deje de pasar.
    /// </summary>
    private void Importar(ConfiguracionViva viva)
    {
        // Names and providers are paired by position. This relies on the constructor adding
        // exactly one JSON provider per name, in the same order. A file with no keys at all,
        // whether missing, unreadable or empty, is reported as incomplete.
        List<string> incompletos = _nombres
            .Zip(_archivos.Providers, (nombre, proveedor) => (nombre, proveedor))
            .Where(a => !a.proveedor.GetChildKeys(Array.Empty<string>(), null).Any())
            .Select(a => a.nombre)
            .ToList();
        ImportacionConfig resultado = viva.Importar(Aplanar(_archivos), "archivo", null, incompletos);
        // Clearing the flag when nothing is missing means the warning fires again the next time
        // the files fall short of the database.
        if (resultado.SinBorrar == 0)
        {
            _sinBorrarAvisado = false;
            return;
        }
        if (!_sinBorrarAvisado)
        {
            _sinBorrarAvisado = true;
            MyLogger.logger.Warning(
                "Configuración: a los archivos JSON les faltan {Cantidad} datos que la base tiene (un archivo que no está, que no se puede leer o que quedó recortado{Archivos}); no se borra nada de la base.",
                resultado.SinBorrar,
                incompletos.Count == 0 ? string.Empty : ": " + string.Join(", ", incompletos));
        }
    }

    /// <summary>
    /// Aplica la puesta al día del modelo, anota la versión y escribe el
    /// espejo de los archivos si falta alguno.
    /// </summary>
    private void PonerAlDia(ConfiguracionViva viva)
    {
        // Errors here are logged and swallowed, so a failed model update still lets Load deliver
        // the data the database already holds.
        try
        {
            ConfiguracionAlDia.Aplicar(viva);
            ConfiguracionAlDia.AnotarVersion(_carpeta);
            // The mirror is written only when at least one configured file is absent, so existing
            // files are never rewritten here.
            if (_nombres.Any(archivo => !File.Exists(Path.Combine(_carpeta, archivo))))
                ConfiguracionEspejo.Escribir(viva, true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(
                ex,
                "Configuración: no se pudo poner al día {Archivo} con el modelo; sigue como estaba.",
                "configuracion.db");
        }
    }

    /// <summary>Mira la versión de la base y, si cambió, recarga los datos y avisa a los consumidores.</summary>
    private void Revisar()
    {
        if (Interlocked.Read(ref _version) < 0)
        {
            // One retry at a time: a tick that finds one still running (Load may wait a minute
            // for the file lock) leaves it be instead of queueing behind it.
            if (!Monitor.TryEnter(_candado))
                return;
            try { Load(); }
            finally { Monitor.Exit(_candado); }
            if (Interlocked.Read(ref _version) >= 0)
                OnReload();
            return;
        }
        bool recargar = false;
        lock (_candado)
        {
            try
            {
                if (_base is null)
                    return;
                long ahora = _base.Version();
                recargar = ahora != _version;
                if (recargar)
                {
                    Data = Datos(_base, ahora);
                    _version = ahora;
                }
                _fallando = false;
            }
            catch (Exception ex)
            {
                Avisar(ex);
                return;
            }
        }
        // OnReload is raised outside the lock, so consumers reacting to the change do not run
        // while holding it or block the timer.
        if (recargar)
            OnReload();
    }

    /// <summary>Los valores del modelo hechos datos del proveedor, descifrados y con la versión adentro.</summary>
    private static Dictionary<string, string> Datos(ConfiguracionViva viva, long version)
    {
        Dictionary<string, string> datos = viva.Leer(true);
        // The current version is exposed as an ordinary key; for example, version 42 is delivered
        // as the string "42", formatted without culture-specific separators.
        datos["Sabio:VersionConfiguracion"] = version.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return datos;
    }

    /// <summary>Anota el error una sola vez hasta que la base vuelva a andar.</summary>
    private void Avisar(Exception ex)
    {
        // A failure is logged only once per failure streak. Each successful Load or Revisar resets
        // the flag, so the next failure is logged again.
        if (_fallando)
            return;
        _fallando = true;
        // Permission problems get their own message that names the folder. Any other failure falls
        // back to the generic message.
        string motivo = ConfiguracionViva.MotivoDePermisos(ex);
        if (motivo is not null)
        {
            MyLogger.logger.Error(ex, "Configuración: {Motivo} Carpeta: {Carpeta}", motivo, _carpeta);
            return;
        }
        MyLogger.logger.Error(
            ex,
            "Configuración: no se pudo usar {Archivo}; rigen los appsettings hasta que vuelva a andar.",
            "configuracion.db");
    }

    /// <summary>Me deshago de los timers y los cambios de aviso.</summary>
    public void Dispose()
    {
        _reloj?.Dispose();
        _aviso?.Dispose();
        (_archivos as IDisposable)?.Dispose();
    }
}

/// <summary>Extensiones para armar el builder de configuración.</summary>
public static class ConfiguracionVivaExtensions
{
    /// <summary>Le agrega la configuración viva al builder del host; va última entre los JSON de la carpeta.</summary>
    public static IConfigurationBuilder AddConfiguracionViva(
        this IConfigurationBuilder builder,
        string carpeta,
        params string[] archivos) =>
        builder.Add(new ConfiguracionVivaSource(carpeta, archivos));

    /// <summary>
    /// AddJsonFile con tolerancia: el archivo es opcional, se recarga al
    /// cambiar y un JSON que no se puede leer no tumba la aplicación.
    /// </summary>
    public static IConfigurationBuilder AddJsonTolerante(this IConfigurationBuilder builder, string archivo) =>
        builder.AddJsonFile(fuente =>
        {
            fuente.Path = archivo;
            fuente.Optional = true;
            fuente.ReloadOnChange = true;
            // Marking the error as ignored keeps a malformed JSON file from throwing during load.
            // That file simply contributes no keys.
            fuente.OnLoadException = SinFrenar;
        });

    /// <summary>Ignora el error de lectura y lo anota.</summary>
    private static void SinFrenar(FileLoadExceptionContext contexto)
    {
        contexto.Ignore = true;
        MyLogger.logger.Warning(
            contexto.Exception,
            "Configuración: no se pudo leer {Archivo}; la API sigue con la base de configuración.",
            contexto.Provider.Source.Path);
    }
}
