/*
 * Holds each company's database settings read from Settings:Empresas, keyed by lowercased alias,
 * and replaces the whole dictionary whenever the configuration signals a reload. Readers go
 * through a single volatile reference, so each call works on one complete dictionary, either old
 * or new. After a reload, if a previous alias disappeared or its Database changed, the Firebird
 * and Npgsql connection pools are cleared. When no engine or port is given, they fall back to
 * Firebird and that engine's default port.
 */
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Npgsql;
using SabioAPI.GlobalUsings;
using SabioAPI.Interfaces;

namespace SabioAPI.Services;

public class ConfiguracionEmpresasService : IConfiguracionEmpresasService
{
    private readonly IConfiguration _configuration;

    /// <summary>
    /// The dictionary is swapped as a whole and not modified after Leer returns, so readers can use
    /// it without locking.
    /// </summary>
    private volatile Dictionary<string, EmpresaConfig>
        _configPorAlias = new();

    public ConfiguracionEmpresasService(IConfiguration configuration)
    {
        _configuration = configuration;
        // Here a malformed entry, such as a non-numeric port, makes Leer throw and the constructor
        // fails. On reload, the same error is caught instead.
        _configPorAlias = Leer(configuration);
        // Al cambiar el archivo de empresas relee y, si una base cambió, descarta los
        // pooles de conexiones: no hace falta reiniciar.
        ChangeToken.OnChange(configuration.GetReloadToken, Recargar);
    }

    /// <summary>
    /// Relee las empresas y descarta las conexiones abiertas si alguna cambió.
    /// Falla en silencio: un archivo a medio escribir no debe tirar abajo el servidor,
    /// y la lista anterior sigue vigente hasta la próxima escritura.
    /// </summary>
    private void Recargar()
    {
        try
        {
            Dictionary<string, EmpresaConfig> anteriores = _configPorAlias;
            // If Leer throws, this assignment never happens and the previous dictionary stays in
            // use.
            _configPorAlias = Leer(_configuration);

            // Only aliases from the old list are checked. A new alias, or a change to server,
            // user, password or port, does not clear pools, and Database going from x.fdb to X.FDB
            // does not count as a change.
            bool algunaCambio = anteriores.Any(par =>
                !_configPorAlias.TryGetValue(par.Key, out EmpresaConfig? actual)
                || !string.Equals(actual.Database, par.Value.Database, StringComparison.OrdinalIgnoreCase));

            if (algunaCambio)
            {
                // Pools for both drivers are cleared, whatever engine the changed company uses.
                FbConnection.ClearAllPools();
                NpgsqlConnection.ClearAllPools();
            }
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "No se pudieron releer las empresas del appsettings; sigue la lista anterior.");
        }
    }

    private static Dictionary<string, EmpresaConfig> Leer(IConfiguration configuration)
    {
        var empresas = new Dictionary<string, EmpresaConfig>();
        IEnumerable<IConfigurationSection> secciones = configuration.GetSection("Settings:Empresas").GetChildren();

        foreach (IConfigurationSection seccion in secciones)
        {
            // The alias is lowercased so that ObtenerConfigPorAlias, which also lowercases its
            // argument, matches any casing.
            string alias = seccion.Key.ToLower();

            bool soloConsola = configuration.GetValue<bool>($"Settings:Empresas:{alias}:SoloConsola");
            MotorBase motor = LeerMotor(alias, configuration[$"Settings:Empresas:{alias}:Motor"]);

            // A blank port means 5432 for Postgres and 3050 for Firebird; any other text goes
            // through int.Parse.
            string? portTexto = configuration[$"Settings:Empresas:{alias}:port"];

            empresas[alias] = new EmpresaConfig
            {
                Alias = alias,
                Nombre = configuration[$"Settings:Empresas:{alias}:Nombre"]
                         ?? configuration[$"Settings:Empresas:{alias}:nombre"]
                         ?? alias,
                Motor = motor,
                Server = configuration[$"Settings:Empresas:{alias}:server"] ?? string.Empty,
                Database = configuration[$"Settings:Empresas:{alias}:database"] ?? string.Empty,
                User = configuration[$"Settings:Empresas:{alias}:user"] ?? string.Empty,
                Pass = configuration[$"Settings:Empresas:{alias}:pass"] ?? string.Empty,
                Port = string.IsNullOrWhiteSpace(portTexto)
                    ? (motor == MotorBase.Postgres ? 5432 : 3050)
                    : int.Parse(portTexto),
                SoloConsola = soloConsola
            };
        }

        return empresas;
    }

    /// <summary>
    /// Vacío o ausente es Firebird. Lo que no se reconoce se avisa y queda en Firebird.
    /// </summary>
    private static MotorBase LeerMotor(string alias, string? valor)
    {
        // The comparison is trimmed and case-insensitive: " postgresql " yields Postgres, while
        // "MySQL" logs a warning and yields Firebird.
        string texto = (valor ?? string.Empty).Trim();

        if (texto.Length == 0 || texto.Equals("Firebird", StringComparison.OrdinalIgnoreCase))
            return MotorBase.Firebird;

        if (texto.Equals("Postgres", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("PostgreSQL", StringComparison.OrdinalIgnoreCase))
            return MotorBase.Postgres;

        Comunes.MyLogger.logger.Warning(
            "La empresa {alias} tiene Motor '{motor}', que no es Firebird ni Postgres: sigue en Firebird.",
            alias, texto);
        return MotorBase.Firebird;
    }

    public EmpresaConfig? ObtenerConfigPorAlias(string alias)
    {
        // Returns null for an unknown alias; the alias itself must not be null.
        _configPorAlias.TryGetValue(alias.ToLower(), out EmpresaConfig? config);
        return config;
    }

    public IReadOnlyCollection<string> ListarAliases()
    {
        // The keys are copied so the caller keeps a stable list even if a reload swaps the
        // dictionary.
        return _configPorAlias.Keys.ToList();
    }

    /// <summary>
    /// Las que pueden abrirse sesión: excluye las declaradas <see cref="EmpresaConfig.SoloConsola"/>.
    /// </summary>
    public IReadOnlyCollection<string> ListarAliasesLogin()
    {
        return _configPorAlias.Values
            .Where(c => !c.SoloConsola)
            .Select(c => c.Alias)
            .ToList();
    }

    public IReadOnlyList<EmpresaConfig> ListarTodas()
    {
        return _configPorAlias.Values
            .OrderBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
