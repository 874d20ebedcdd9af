using Comunes;
using Comunes.Models;
using Microsoft.Extensions.Configuration;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Rutas y configuración del playground: el Firebird de demos, la carpeta oculta de trabajo
/// y la configuración (<c>Settings:Playground</c>).
/// </summary>
public static class PlaygroundRutas
{
    /// <summary>Carpeta oculta de trabajo del playground: <c>{carpeta}/{CarpetaOculta}/</c>.</summary>
    public const string CarpetaOculta = ".playground";
    /// <summary>Plantillas del stack: un montaje en la imagen del Firebird.</summary>
    public const string StackBases = "/var/lib/firebird/data";
    /// <summary>Archivos de cada conjunto: un montaje en la imagen del playground.</summary>
    public const string StackArchivos = "/app/demo_archivos";
    /// <summary>El <c>config.json</c> del front en el stack.</summary>
    public const string ConfigFrontDelStack = "/app/demo_front/config.json";

    /// <summary>Hay stack del playground: plantillas y archivos montados.</summary>
    public static bool HayStack => _hayStack.Value;

    /// <summary>La carpeta de archivos del playground: en el stack o bajo <c>PUBLIC_PATH</c>.</summary>
    public static string Archivos =>
        Path.Combine(HayStack ? StackArchivos : FuncionesComunes.PUBLIC_PATH, "playground");

    /// <summary>El <c>appsettings.json</c> de la carpeta de archivos del stack.</summary>
    public static string AppSettingsDelStack => Path.Combine(StackArchivos, "appsettings.json");

    /// <summary>Bytes libres en el disco de <paramref name="carpeta"/>, o null si no se puede saber.</summary>
    public static long? EspacioLibre(string carpeta)
    {
        try
        {
            // On Windows DriveInfo needs a drive root, so the full path is reduced to it, as in
            // C:\; elsewhere the folder itself is passed.
            string ancla = OperatingSystem.IsWindows()
                ? Path.GetPathRoot(Path.GetFullPath(carpeta))!
                : carpeta;
            // DriveInfo can throw for a missing folder, an invalid path or denied access; those
            // cases give null instead of a failure.
            return new DriveInfo(ancla).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>A GB con una decimal y coma: <c>3,4 GB</c>, <c>12 GB</c>.</summary>
    public static string Gb(long bytes) =>
        (bytes / (1024d * 1024 * 1024)).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("es-AR")) + " GB";

    /// <summary>La carpeta de trabajo de <paramref name="carpeta"/> «…/.playground/»; la crea si falta.</summary>
    public static string? Trabajo(string carpeta)
    {
        // Directory.CreateDirectory does nothing when the folder exists, so this can be called
        // every time; it can still throw if the path cannot be created.
        string oculta = Path.Combine(carpeta, CarpetaOculta);
        Directory.CreateDirectory(oculta);
        return oculta;
    }

    /// <summary>La configuración; con valores por defecto si la sección falta.</summary>
    public static PlaygroundConfig Config(IConfiguration configuracion) =>
        configuracion.GetSection("Settings:Playground").Get<PlaygroundConfig>() ?? new PlaygroundConfig();

    /// <summary>La carpeta de las plantillas (<see cref="StackBases"/> en el stack); null y <paramref name="error"/> si no hay manera de saberla.</summary>
    public static string? Carpeta(IConfiguration configuracion, IConfiguracionEmpresasService empresas, out string? error)
    {
        error = null;
        // When the stack is mounted the templates are always in StackBases and the configured
        // folder is ignored.
        if (HayStack) return StackBases;
        // The order is the configured folder first, then the folder of seldetia's database file,
        // and otherwise an error for the user.
        string configurada = Config(configuracion).CarpetaBases;
        if (!string.IsNullOrWhiteSpace(configurada)) return configurada.Trim();
        string? database = empresas.ObtenerConfigPorAlias("seldetia")?.Database;
        // The folder comes from the database path, so for a seldetia database at
        // /datos/seldetia.fdb it is /datos.
        string? deducida = string.IsNullOrWhiteSpace(database) ? null : Path.GetDirectoryName(database);
        if (!string.IsNullOrEmpty(deducida)) return deducida;
        error = "No sé en qué carpeta están las plantillas: completá Settings:Playground:CarpetaBases.";
        return null;
    }

    /// <summary>Servidor Firebird de las demos: el del stack configurado, o el de la alias «seldetia».</summary>
    public static GlobalUsings.EmpresaConfig? Servidor(IConfiguration configuracion,
        IConfiguracionEmpresasService empresas, out string? error)
    {
        // error is null whenever a config is returned, and set whenever null is returned.
        error = null;
        if (HayStack)
        {
            // A missing Stack section falls back to the defaults of PlaygroundStackConfig; only
            // the password is required to be present.
            var stack = Config(configuracion).Stack ?? new PlaygroundStackConfig();
            if (string.IsNullOrWhiteSpace(stack.Clave))
            {
                error = "Falta la clave del Firebird de demos: completá Settings:Playground:Stack:Clave en el appsettings del ERP.";
                return null;
            }
            // The password is used as is, while server and user are trimmed.
            return new GlobalUsings.EmpresaConfig
            {
                Server = stack.Servidor.Trim(),
                Port = stack.Puerto,
                User = stack.Usuario.Trim(),
                Pass = stack.Clave
            };
        }
        // Outside the stack the demos live on the same Firebird server and user as the seldetia
        // company.
        var cfg = empresas.ObtenerConfigPorAlias("seldetia");
        if (cfg is null)
            error = "No encuentro la empresa seldetia en el appsettings: de ahí salen el servidor y el usuario de Firebird.";
        return cfg;
    }

    /// <summary>Está montado el stack (<see cref="StackBases"/> y <see cref="StackArchivos"/>).</summary>
    private static readonly Lazy<bool> _hayStack = new(() =>
        Directory.Exists(StackBases) && Directory.Exists(StackArchivos));
}
