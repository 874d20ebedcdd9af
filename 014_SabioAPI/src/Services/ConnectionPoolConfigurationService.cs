using System;
using System.Data.Common;
using System.Text;
using Microsoft.Extensions.Options;
using Npgsql;
using SabioAPI.Configuration;
using SabioAPI.GlobalUsings;
using SabioAPI.Interfaces;

namespace SabioAPI.Services;

/// <summary>Lee <see cref="ConnectionPoolOptions"/> y los expone como el contrato estable IConnectionPoolConfiguration.</summary>
public class ConnectionPoolConfigurationService : IConnectionPoolConfiguration
{
    private readonly ConnectionPoolOptions _o;

    public ConnectionPoolConfigurationService(IOptions<ConnectionPoolOptions> options)
    {
        _o = options.Value;
    }

    public bool Pooling => _o.Pooling;

    public int MaxPoolSize => _o.MaxPoolSize;

    public int MinPoolSize => _o.MinPoolSize;

    public int ConnectionLifeTime => _o.ConnectionLifeTime;

    public int ConnectionTimeout => _o.ConnectionTimeout;

    public int EfRetryMaxCount => _o.EfRetryMaxCount;

    public int EfRetryMaxDelaySeconds => _o.EfRetryMaxDelaySeconds;

    /// <summary>
    /// Aplica las 4 props de pool de la configuración al entorno.
    /// </summary>
    /// <param name="entorno">Entorno a configurar.</param>
    public void AplicarConfiguracionPool(SylaVel.Entorno entorno)
    {
        // Only these four settings are copied; timeout and charset are not.
        if (entorno == null) throw new ArgumentNullException(nameof(entorno));

        entorno.ConPool = _o.Pooling;
        entorno.MaxPoolSize = _o.MaxPoolSize;
        entorno.MinPoolSize = _o.MinPoolSize;
        entorno.ConnectionLifeTime = _o.ConnectionLifeTime;
    }

    /// <summary>
    /// Connection string FIREBIRD con pooling explícito.
    /// </summary>
    public string GenerarConnectionStringConPooling(string user,
        string pass,
        string database,
        string server,
        int port)
    {
        // User-supplied values are quoted by the builder so ';' or '=' keep their literal meaning.
        var sb = new StringBuilder();
        DbConnectionStringBuilder.AppendKeyValuePair(sb, "User", user);
        DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", pass);
        DbConnectionStringBuilder.AppendKeyValuePair(sb, "Database", database);
        DbConnectionStringBuilder.AppendKeyValuePair(sb, "DataSource", server);
        return sb + $";Port={port};" +
               $"Charset={_o.Charset};" +
               $"Pooling={_o.Pooling.ToString().ToLowerInvariant()};" +
               $"MinPoolSize={_o.MinPoolSize};" +
               $"MaxPoolSize={_o.MaxPoolSize};" +
               $"ConnectionLifeTime={_o.ConnectionLifeTime};" +
               $"ConnectionTimeout={_o.ConnectionTimeout}";
    }

    /// <summary>
    /// Connection string POSTGRESQL con pooling explícito, construida con el builder
    /// oficial de Npgsql para que los caracteres raros de la clave no rompan nada.
    /// </summary>
    public string GenerarConnectionStringPostgres(EmpresaConfig config)
    {
        // The minimum pool size is fixed at zero here, ignoring the configured MinPoolSize that
        // the Firebird string uses.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = config.Server,
            Port = config.Port,
            Database = config.Database,
            Username = config.User,
            Password = config.Pass,

            Pooling = _o.Pooling,

            MinPoolSize = 0,
            MaxPoolSize = _o.MaxPoolSize,
            ConnectionLifetime = _o.ConnectionLifeTime,
            Timeout = _o.ConnectionTimeout,

            IncludeErrorDetail = true,

            // Aparece en pg_stat_activity y en los logs del servidor: es la forma de ver
            // de dónde vienen las conexiones.
            ApplicationName = "SabioAPI"
        };

        return builder.ConnectionString;
    }
}
