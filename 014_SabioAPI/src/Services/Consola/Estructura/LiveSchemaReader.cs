using System.Data;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using SabioAPI.GlobalUsings;
using SabioAPI.Services.Consola.Estructura.Modelo;
using Comunes;

namespace SabioAPI.Services.Consola.Estructura;

/// <summary>
/// Lee la estructura de una base de datos Firebird a través de ADO.NET y la
/// proyecta a <see cref="DbSchemaModel"/>. El «SchemaSetProjector» se reusa tal
/// cual: este lector solo se encarga de obtener el <c>DataSet</c> con los mismos
/// nombres de tabla que consume el proyector.
/// </summary>
/// <remarks>
/// Coleccionamos con <c>GetSchema</c> y completamos mediante consultas
/// dirigidas a los campos que aquél omite. Cada colección de <c>GetSchema</c>
/// y la lectura de excepciones están aisladas en su propio <c>try</c>.
/// </remarks>
public sealed class LiveSchemaReader
{
    readonly IConfiguracionEmpresasService _configService;
    /// <summary>
    /// Construye el connection string con pooling a partir de la configuración del alias.
    /// </summary>
    readonly IConnectionPoolConfiguration _poolConfig;

    /// <summary>
    /// Inyecta la configuración de empresas para resolver credenciales por alias y el pool de conexiones para construir el connection string.
    /// </summary>
    public LiveSchemaReader(IConfiguracionEmpresasService configService, IConnectionPoolConfiguration poolConfig)
    {
        _configService = configService;
        _poolConfig = poolConfig;
    }

    /// <summary>
    /// Lee la estructura completa de la base registrada bajo <paramref name="alias"/>.
    /// </summary>
    /// <param name="alias">Alias de la conexión configurada.</param>
    /// <returns>Modelo de la base destino ya normalizado (mismo SetSchema que el motor de diff).</returns>
    public Task<DbSchemaModel> LeerAsync(string alias, CancellationToken cancellationToken)
    {
        return LeerCadenaAsync(BuildConnectionString(alias), alias, cancellationToken);
    }

    /// <summary>
    /// Lee la estructura completa de cualquier base Firebird a partir de una <b>cadena de conexión explícita</b>,
    /// es decir, sin depender de un alias registrado. Sirve tanto para la base destino como para cualquier
    /// origen arbitrario (p. ej. importar la estructura de otra BD).
    /// </summary>
    /// <param name="cs">Cadena de conexión ADO.NET de Firebird.</param>
    /// <param name="nombre">Nombre descriptivo de la base (usado en logs).</param>
    /// <returns>Modelo ya normalizado (mismo SetSchema que consume el motor de diff y la importación).</returns>
    public static async Task<DbSchemaModel> LeerCadenaAsync(string cs, string nombre, CancellationToken cancellationToken)
    {
        var alias = nombre;
        var ds = new DataSet();
        await using var conn = new FbConnection(cs);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // 1. Las colecciones.
        foreach (var coleccion in Colecciones)
        {
            // Si el operador cancela entre una colección y otra no se inician las restantes.
            cancellationToken.ThrowIfCancellationRequested();
            // A collection that fails to load is left out of the DataSet, and the steps below
            // check with Contains before touching a table.
            try
            {
                // El try captura por colección para no perder el resto del análisis ante un fallo puntual.
                var dt = conn.GetSchema(coleccion);
                dt.TableName = coleccion;
                ds.Tables.Add(dt);
            }
            catch (Exception ex)
            {
                // Avisa y sigue con la siguiente colección.
                Comunes.MyLogger.logger.Warning(ex, "Estructura: colección {Coleccion} no disponible en alias {Alias}", coleccion, alias);
            }
        }

        // 2. Completar lo que GetSchema omite.
        await CompletarSourceFuncionesAsync(conn, ds, cancellationToken).ConfigureAwait(false);
        // These fill-in steps run after GetSchema because each one only completes rows of a
        // collection that is already loaded, and skips it when that collection is absent.
        await CompletarDefaultParametrosProcAsync(conn, ds, cancellationToken).ConfigureAwait(false);
        await CompletarDefaultArgumentosFuncAsync(conn, ds, cancellationToken).ConfigureAwait(false);

        // 3. Excepciones.
        await AgregarExcepcionesAsync(conn, ds, cancellationToken).ConfigureAwait(false);

        // 4. Proyectar al mismo DbSchemaModel que produce el parser de schema.xml.
        return SchemaSetProjector.FromDataSet(ds);
    }
    /// <summary>
    /// Construye la cadena de conexión a partir de la configuración registrada para el alias.
    /// </summary>
    /// <param name="alias">Alias de la conexión configurada.</param>
    string BuildConnectionString(string alias)
    {
        // The alias is looked up again here, so a configuration removed after the caller checked
        // it still gives a clear error and no connection is opened.
        var conf = _configService.ObtenerConfigPorAlias(alias) ?? throw new InvalidOperationException($"No hay configuración para el alias '{alias}'.");
        return _poolConfig.GenerarConnectionStringConPooling(conf.User, conf.Pass, conf.Database, conf.Server, conf.Port);
    }

    /// <summary>
    /// Completa el fuente textual de cada función que no es de sistema.
    /// </summary>
    /// <param name="conn">Conexión Firebird abierta sobre la base a leer.</param>
    /// <param name="ds">DataSet donde se rellena la columna del fuente textual.</param>
    /// <param name="ct">Token que detiene la lectura de estructura a petición del operador.</param>
    static async Task CompletarSourceFuncionesAsync(FbConnection conn, DataSet ds, CancellationToken ct)
    {
        // When the Functions collection failed to load there is nothing to complete, and the
        // reader moves on.
        if (!ds.Tables.Contains("Functions")) return;
        var dt = ds.Tables["Functions"];
        // The column is added only when missing, so rows whose lookup finds nothing get an empty
        // string, not a missing column.
        if (!dt.Columns.Contains("SOURCE")) dt.Columns.Add("SOURCE", typeof(string));
        // Only rows with IS_SYSTEM_FUNCTION equal to 0 are queried; system functions keep no
        // source value.
        foreach (DataRow row in dt.Select("IS_SYSTEM_FUNCTION = 0"))
        {
            ct.ThrowIfCancellationRequested();
            // RDB$FUNCTION_SOURCE contiene el cuerpo entero en una sola fila.
            var source = await EscalarTextoAsync(conn,
                "SELECT FIRST 1 f.rdb$function_source FROM RDB$FUNCTIONS f WHERE f.rdb$function_name = @1",
                ct, ("@1", row["FUNCTION_NAME"])).ConfigureAwait(false);
            row["SOURCE"] = source;
        }
    }

    /// <summary>
    /// Completa la columna DEFAULT_SOURCE de los parámetros de procedimiento.
    /// </summary>
    static async Task CompletarDefaultParametrosProcAsync(FbConnection conn, DataSet ds, CancellationToken ct)
    {
        if (!ds.Tables.Contains("ProcedureParameters")) return;
        var dt = ds.Tables["ProcedureParameters"];
        if (!dt.Columns.Contains("DEFAULT_SOURCE")) dt.Columns.Add("DEFAULT_SOURCE", typeof(string));
        // The filter compares PARAMETER_DIRECTION as the text '1', so only rows with that value
        // receive a default; the others stay null in the added column.
        foreach (DataRow row in dt.Select("PARAMETER_DIRECTION = '1'"))
        {
            ct.ThrowIfCancellationRequested();
            // When the field has no default of its own, this yields a type reference followed by
            // the parameter default, for example "TYPE OF COLUMN T.C " plus the trimmed default,
            // or "TYPE OF D " for a domain D, with a trailing space when that default is empty.
            var defSrc = await EscalarTextoAsync(conn,
                "SELECT FIRST 1 COALESCE(f.rdb$default_source,\r\n" +
                "           CASE WHEN p.rdb$relation_name IS NOT NULL\r\n" +
                "                  THEN 'TYPE OF COLUMN ' || TRIM(p.rdb$relation_name) || '.' || TRIM(p.rdb$field_name) || ' ' || COALESCE(TRIM(p.rdb$default_source), '')\r\n" +
                "                WHEN f.rdb$field_name NOT STARTING WITH 'RDB$' OR COALESCE(f.rdb$system_flag, 0) <> 0\r\n" +
                "                  THEN 'TYPE OF ' || TRIM(f.rdb$field_name) || ' ' || COALESCE(TRIM(p.rdb$default_source), '')\r\n" +
                "                ELSE TRIM(p.rdb$default_source) END) AS default_source\r\n" +
                "FROM RDB$PROCEDURE_PARAMETERS p\r\n" +
                "INNER JOIN RDB$FIELDS f ON p.rdb$field_source = f.rdb$field_name\r\n" +
                "WHERE p.rdb$procedure_name = @1 AND p.rdb$parameter_name = @2",
                ct, ("@1", row["PROCEDURE_NAME"]), ("@2", row["PARAMETER_NAME"])).ConfigureAwait(false);
            row["DEFAULT_SOURCE"] = defSrc;
        }
    }

    /// <summary>
    /// Completa la columna DEFAULT_SOURCE de los argumentos de función.
    /// </summary>
    /// <param name="ct">Token que puede cancelar la lectura en curso antes de abrir nuevas consultas auxiliares.</param>
    static async Task CompletarDefaultArgumentosFuncAsync(FbConnection conn, DataSet ds, CancellationToken ct)
    {
        if (!ds.Tables.Contains("FunctionArguments")) return;
        var dt = ds.Tables["FunctionArguments"];
        if (!dt.Columns.Contains("DEFAULT_SOURCE")) dt.Columns.Add("DEFAULT_SOURCE", typeof(string));
        foreach (DataRow row in dt.Rows)
        {
            ct.ThrowIfCancellationRequested();
            // A null or DBNull argument name is treated as empty after trimming, and both lead to
            // the lookup branch for an argument whose name is NULL.
            var name = row["ARGUMENT_NAME"] is { } a ? Convert.ToString(a)?.Trim() : "";
            if (string.IsNullOrEmpty(name))
            {
                // Sin nombre: se busca el argumento cuyo nombre es NULL.
                var defSrcNoArg = await EscalarTextoAsync(conn,
                    "SELECT FIRST 1 (CASE WHEN p.rdb$argument_name IS NULL THEN p.rdb$field_source ELSE\r\n" +
                    "           COALESCE(f.rdb$default_source,\r\n" +
                    "                    CASE WHEN p.rdb$relation_name IS NOT NULL\r\n" +
                    "                           THEN 'TYPE OF COLUMN ' || TRIM(p.rdb$relation_name) || '.' || TRIM(p.rdb$field_name) || ' ' || COALESCE(TRIM(p.rdb$default_source), '')\r\n" +
                    "                         WHEN f.rdb$field_name NOT STARTING WITH 'RDB$' OR COALESCE(f.rdb$system_flag, 0) <> 0\r\n" +
                    "                           THEN 'TYPE OF ' || TRIM(f.rdb$field_name) || ' ' || COALESCE(TRIM(p.rdb$default_source), '')\r\n" +
                    "                         ELSE TRIM(p.rdb$default_source) END) END) AS default_source\r\n" +
                    "FROM RDB$FUNCTION_ARGUMENTS p\r\n" +
                    "INNER JOIN RDB$FIELDS f ON p.rdb$field_source = f.rdb$field_name\r\n" +
                    "WHERE p.rdb$function_name = @1 AND p.rdb$argument_name IS NULL",
                    ct, ("@1", row["FUNCTION_NAME"])).ConfigureAwait(false);
                row["DEFAULT_SOURCE"] = defSrcNoArg;
            }
            else
            {
                // Con nombre: se busca el argumento con el mismo nombre en el catálogo.
                var defSrc = await EscalarTextoAsync(conn,
                    "SELECT FIRST 1 (CASE WHEN p.rdb$argument_name IS NULL THEN p.rdb$field_source ELSE\r\n" +
                    "           COALESCE(f.rdb$default_source,\r\n" +
                    "                    CASE WHEN p.rdb$relation_name IS NOT NULL\r\n" +
                    "                           THEN 'TYPE OF COLUMN ' || TRIM(p.rdb$relation_name) || '.' || TRIM(p.rdb$field_name) || ' ' || COALESCE(TRIM(p.rdb$default_source), '')\r\n" +
                    "                         WHEN f.rdb$field_name NOT STARTING WITH 'RDB$' OR COALESCE(f.rdb$system_flag, 0) <> 0\r\n" +
                    "                           THEN 'TYPE OF ' || TRIM(f.rdb$field_name) || ' ' || COALESCE(TRIM(p.rdb$default_source), '')\r\n" +
                    "                         ELSE TRIM(p.rdb$default_source) END) END) AS default_source\r\n" +
                    "FROM RDB$FUNCTION_ARGUMENTS p\r\n" +
                    "INNER JOIN RDB$FIELDS f ON p.rdb$field_source = f.rdb$field_name\r\n" +
                    "WHERE p.rdb$function_name = @1 AND p.rdb$argument_name = @2",
                    ct, ("@1", row["FUNCTION_NAME"]), ("@2", row["ARGUMENT_NAME"])).ConfigureAwait(false);
                row["DEFAULT_SOURCE"] = defSrc;
            }
        }
    }

    /// <summary>
    /// Carga las excepciones definidas en la base.
    /// </summary>
    /// <param name="ds">DataSet donde se vuelcan las dos columnas leídas del catálogo.</param>
    static async Task AgregarExcepcionesAsync(FbConnection conn, DataSet ds, CancellationToken ct)
    {
        // The table is always added, even empty after a failure, so the projector always finds an
        // EXCEPTIONS table.
        var dt = new DataTable("EXCEPTIONS");
        try
        {
            // Si la lectura falla, la tabla se agrega vacía con un aviso en lugar de abortar el análisis.
            await using var cmd = new FbCommand("SELECT e.rdb$exception_name, e.rdb$message FROM rdb$exceptions e", conn);
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            dt.Load(reader);
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "Estructura: no se pudieron leer excepciones");
        }
        ds.Tables.Add(dt);
    }

    /// <summary>
    /// Ejecuta una consulta auxiliar y devuelve su primera celda como texto;
    /// vacío si no hay fila o el valor es NULL. Los parámetros se pasan por
    /// nombre (<c>@1</c>, <c>@2</c>…) tal como vienen en la tupla.
    /// </summary>
    static async Task<string> EscalarTextoAsync(FbConnection conn, string sql, CancellationToken ct,
        params (string Nombre, object? Valor)[] parametros)
    {
        await using var cmd = new FbCommand(sql, conn);
        foreach (var (nombre, valor) in parametros)
            cmd.Parameters.AddWithValue(nombre, valor ?? (object)DBNull.Value);

        var valorDb = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // NULL en SQL se representa como DBNull en ADO.NET y se proyecta a texto vacío.
        return valorDb is null || valorDb is DBNull ? string.Empty : Convert.ToString(valorDb) ?? string.Empty;
    }

    /// <summary>
    /// Colecciones que se piden a <c>GetSchema</c>. Cada una se agrega al
    /// DataSet con su mismo nombre, que es el que reconoce el proyector.
    /// </summary>
    static readonly string[] Colecciones =
    {
        "Domains", "Tables", "Columns", "PrimaryKeys",
        "ForeignKeys", "ForeignKeyColumns", "UniqueKeys",
        "Indexes", "IndexColumns", "Generators",
        "Functions", "FunctionArguments", "Views", "ViewColumns",
        "Procedures", "ProcedureParameters", "Triggers"
    };
}
