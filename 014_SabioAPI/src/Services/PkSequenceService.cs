/*
 * Reads, advances, reserves, peeks, sets and creates primary-key generators on Firebird or
 * PostgreSQL. The SQL dialect is chosen from the EF Core provider name of the context, by whether
 * it contains "Firebird" or "Npgsql". Public methods first check their arguments and match the
 * generator name against an identifier pattern, because the name is spliced into the SQL text.
 * They then build the statement and run it through Dapper helpers that borrow the context's
 * connection and join its current transaction. Block reservation on PostgreSQL is the exception:
 * it opens its own connection and transaction to change the sequence increment for a moment.
 * PostgreSQL names are lower-cased to match how unquoted identifiers fold.
 */
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using Comunes;
using Comunes.Models;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Services.Vitrina;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Lectura del siguiente valor en generadores de probadores PK (nextval / GEN_ID incremento 1).
/// </summary>
public sealed partial class PkSequenceService : IPkSequenceService
{
    /// <summary>
    /// Siguiente valor del generador declarado por SabioPkGeneratorAttribute en la entidad.
    /// </summary>
    public Task<int> GetNextAsync<TEntity>(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
        where TEntity : class =>
        GetNextAsync(db, typeof(TEntity), cancellationToken);

    /// <summary>
    /// Siguiente valor del generador declarado por SabioPkGeneratorAttribute en el tipo indicado.
    /// </summary>
    public async Task<int> GetNextAsync(SabioDbContext.SabioDbContext db, Type entityType, CancellationToken cancellationToken = default)
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db));
        if (entityType == null)
            throw new ArgumentNullException(nameof(entityType));

        // A missing attribute and an attribute with a blank Name both end in the same
        // InvalidOperationException, so every entity used here must declare a generator name.
        SabioPkGeneratorAttribute? attribute = entityType.GetCustomAttribute<SabioPkGeneratorAttribute>();
        if (attribute == null || string.IsNullOrWhiteSpace(attribute.Name))
            throw new InvalidOperationException($"El tipo {entityType.FullName} no tiene {nameof(SabioPkGeneratorAttribute)} con nombre de generador.");

        // The check must come before BuildSql, since the name goes into the statement as text
        // rather than as a bound parameter.
        ValidateGeneratorIdentifier(attribute.Name);

        // An increment of 1 makes Firebird run GEN_ID(name, 1), which advances and returns the new
        // value. On PostgreSQL nextval ignores this argument and uses the sequence's own
        // increment.
        string sql = BuildSql(db.Database.ProviderName, attribute.Name, 1);
        return await ExecuteScalarIntAsync(db, sql, cancellationToken);
    }

    /// <summary>
    /// Siguiente valor del generador por su nombre.
    /// </summary>
    public async Task<int> GetNextByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default)
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db));
        if (string.IsNullOrWhiteSpace(generatorName))
            throw new ArgumentException("El nombre del generador no puede estar vacío.", nameof(generatorName));

        ValidateGeneratorIdentifier(generatorName);

        string sql = BuildSql(db.Database.ProviderName, generatorName, 1);
        return await ExecuteScalarIntAsync(db, sql, cancellationToken);
    }

    /// <summary>
    /// Reserva bloque de valores (repetidoras); devuelve el primer valor del bloque.
    /// </summary>
    public async Task<int> ReservarBloqueAsync(SabioDbContext.SabioDbContext db, string generatorName, int cantidad, CancellationToken cancellationToken = default)
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db));
        if (string.IsNullOrWhiteSpace(generatorName))
            throw new ArgumentException("El nombre del generador no puede estar vacío.", nameof(generatorName));
        // Zero is rejected because GEN_ID(name, 0) only reads, and the arithmetic below would then
        // return current + 1 without reserving anything.
        if (cantidad < 1)
            throw new ArgumentOutOfRangeException(nameof(cantidad));

        ValidateGeneratorIdentifier(generatorName);

        string provider = db.Database.ProviderName ?? string.Empty;
        if (provider.Contains("Firebird", StringComparison.OrdinalIgnoreCase))
        {
            // GEN_ID with the full amount advances the generator in one statement and returns the
            // last value of the block.
            string sql = BuildSql(provider, generatorName, cantidad);
            int ultimo = await ExecuteScalarIntAsync(db, sql, cancellationToken);
            // Worked example: the generator is at 100 and cantidad is 5. GEN_ID returns 105, so
            // 101 is returned and the caller owns 101 through 105.
            return ultimo - cantidad + 1;
        }

        if (provider.Contains("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            // The checked cast raises OverflowException when the first value no longer fits in an
            // int, instead of wrapping to a negative key.
            long primero = await ReservarBloquePostgresAsync(db, generatorName.ToLowerInvariant(), cantidad, cancellationToken);
            return checked((int)primero);
        }

        throw new NotSupportedException(
            $"Reserva de bloque no configurada para el proveedor '{provider}'. Ampliar {nameof(PkSequenceService)}.{nameof(ReservarBloqueAsync)}.");
    }

    /// <summary>
    /// Siguiente valor (BIGINT) del generador declarado en una entidad.
    /// </summary>
    public async Task<long> GetNextLargoAsync<TEntity>(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db));

        SabioPkGeneratorAttribute? attribute = typeof(TEntity).GetCustomAttribute<SabioPkGeneratorAttribute>();
        if (attribute == null || string.IsNullOrWhiteSpace(attribute.Name))
            throw new InvalidOperationException($"El tipo {typeof(TEntity).FullName} no tiene {nameof(SabioPkGeneratorAttribute)} con nombre de generador.");

        ValidateGeneratorIdentifier(attribute.Name);

        string sql = BuildSql(db.Database.ProviderName, attribute.Name, 1);
        return await ExecuteScalarLongAsync(db, sql, cancellationToken);
    }

    /// <summary>
    /// Reserva bloque BIGINT y devuelve el primer valor.
    /// </summary>
    public async Task<long> ReservarBloqueLargoAsync(SabioDbContext.SabioDbContext db, string generatorName, int cantidad, CancellationToken cancellationToken = default)
    {
        // ValidarNombre applies the same null, blank and identifier checks that the int methods
        // write out inline.
        ValidarNombre(db, generatorName);
        if (cantidad < 1)
            throw new ArgumentOutOfRangeException(nameof(cantidad));

        string provider = db.Database.ProviderName ?? string.Empty;
        if (provider.Contains("Firebird", StringComparison.OrdinalIgnoreCase))
        {
            string sql = BuildSql(provider, generatorName, cantidad);
            long ultimo = await ExecuteScalarLongAsync(db, sql, cancellationToken);
            // The arithmetic matches the int variant, done in long so that BIGINT generators are
            // not cut down.
            return ultimo - cantidad + 1L;
        }

        if (provider.Contains("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            return await ReservarBloquePostgresAsync(db, generatorName.ToLowerInvariant(), cantidad, cancellationToken);
        }

        throw new NotSupportedException(
            $"Reserva de bloque no configurada para el proveedor '{provider}'. Ampliar {nameof(PkSequenceService)}.{nameof(ReservarBloqueLargoAsync)}.");
    }

    /// <summary>
    /// Returns the first value of a block of cantidad consecutive values taken from a PostgreSQL
    /// sequence whose name is already lower-cased.
    /// </summary>
    private static async Task<long> ReservarBloquePostgresAsync(SabioDbContext.SabioDbContext db, string secuencia, int cantidad, CancellationToken cancellationToken)
    {
        // A block of one needs only a plain nextval on the context's own connection. Its result is
        // the first value, whatever the increment.
        if (cantidad == 1)
        {
            string sql = BuildSql(nameof(Npgsql), secuencia, 1);
            return await ExecuteScalarLongAsync(db, sql, cancellationToken);
        }

        // A separate connection is built from the context's connection string, so these statements
        // do not take part in any transaction the context has open and commit on their own.
        await using NpgsqlConnection conexion = new NpgsqlConnection(db.Database.GetConnectionString());
        await conexion.OpenAsync(cancellationToken);

        // If any step fails before the commit, disposing the transaction rolls back the increment
        // change. A nextval already issued is not undone, because PostgreSQL never rolls sequences
        // back.
        await using NpgsqlTransaction tx = await conexion.BeginTransactionAsync(cancellationToken);
        await conexion.ExecuteAsync(new CommandDefinition($"ALTER SEQUENCE {secuencia} INCREMENT BY {cantidad}", transaction: tx, cancellationToken: cancellationToken));
        string sqlSiguiente = BuildSql(nameof(Npgsql), secuencia, 1);
        // With the increment set to cantidad, nextval jumps by the whole block and returns its
        // last value. Example: last_value is 40 and already called, cantidad is 10; the call
        // returns 50 and the method returns 41.
        long ultimo = await conexion.QuerySingleAsync<long>(new CommandDefinition(sqlSiguiente, transaction: tx, cancellationToken: cancellationToken));
        // The increment is set back to 1 whatever it was before the call, so these sequences are
        // expected to step by 1.
        await conexion.ExecuteAsync(new CommandDefinition(
            "ALTER SEQUENCE " + secuencia + " INCREMENT BY 1",
            transaction: tx,
            cancellationToken: cancellationToken));
        await tx.CommitAsync(cancellationToken);
        return ultimo - cantidad + 1L;
    }

    /// <summary>
    /// Siguiente valor que se consumiría sin avanzar el generador (Firebird: GEN_ID+1 sin set).
    /// </summary>
    public async Task<int> PeekByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default)
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db));
        if (string.IsNullOrWhiteSpace(generatorName))
            throw new ArgumentException("El nombre del generador no puede estar vacío.", nameof(generatorName));

        ValidateGeneratorIdentifier(generatorName);

        // BuildPeekSql only reads the generator, so calling this repeatedly never uses up a value.
        string sql = BuildPeekSql(db.Database.ProviderName, generatorName);
        return await ExecuteScalarIntAsync(db, sql, cancellationToken);
    }

    /// <summary>
    /// Ajusta el valor actual del generador al indicado.
    /// </summary>
    public async Task SetByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, int valor, CancellationToken cancellationToken = default)
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db));
        if (string.IsNullOrWhiteSpace(generatorName))
            throw new ArgumentException("El nombre del generador no puede estar vacío.", nameof(generatorName));

        ValidateGeneratorIdentifier(generatorName);

        // A null or non-Npgsql provider falls through to the Firebird statements below, including
        // providers that are neither.
        string? provider = db.Database.ProviderName;
        if (!string.IsNullOrEmpty(provider) && provider.Contains("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            string nombreLower = generatorName.ToLowerInvariant();
            // With is_called set to true, setval marks valor as already emitted, so the next
            // nextval returns valor plus the increment. ExecuteScalarLongAsync is used because
            // setval returns a bigint.
            await ExecuteScalarLongAsync(db, $"SELECT setval('{nombreLower}', {valor}, true)", cancellationToken);
            return;
        }

        // Firebird has no direct set here, so the current value is read with GEN_ID(name, 0) and
        // moved by the difference. Example: current 100 and valor 80 give a delta of -20, and
        // GEN_ID(name, -20) leaves 80.
        int actual = await ExecuteScalarIntAsync(db, $"SELECT GEN_ID({generatorName}, 0) FROM RDB$DATABASE", cancellationToken);
        int delta = valor - actual;
        // When the value already matches, the second statement is skipped.
        if (delta != 0)
            await ExecuteScalarIntAsync(db, $"SELECT GEN_ID({generatorName}, {delta}) FROM RDB$DATABASE", cancellationToken);
    }

    /// <summary>
    /// Indica si la secuencia existe en la base de datos.
    /// </summary>
    public async Task<bool> ExisteAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default)
    {
        ValidarNombre(db, generatorName);
        // Only the PostgreSQL and Firebird catalogs are queried; any provider other than Npgsql
        // gets the Firebird query.
        string sql = EsPostgres(db)
            ? $"SELECT COUNT(*) FROM pg_class WHERE relkind = 'S' AND relname = @G"
            : $"SELECT COUNT(*) FROM RDB$GENERATORS WHERE RDB$GENERATOR_NAME = @G";
        // The PostgreSQL catalog holds folded lower-case names and Firebird holds unquoted names
        // in upper case. The name is passed as the @G parameter rather than spliced in.
        string nombre = EsPostgres(db) ? generatorName.ToLowerInvariant() : generatorName.ToUpperInvariant();
        int cantidad = await ExecuteScalarIntAsync(db, sql, cancellationToken, new { G = nombre });
        return cantidad > 0;
    }

    /// <summary>
    /// Crea la secuencia (Postgres) o el generador (Firebird).
    /// </summary>
    public async Task CrearAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default)
    {
        ValidarNombre(db, generatorName);
        // On PostgreSQL the sequence starts at 1 and its minimum is the lowest bigint, so setval
        // or FijarAsync may later move it to zero or to negative values.
        string ddlCrear = EsPostgres(db)
            ? $"CREATE SEQUENCE {generatorName.ToLowerInvariant()} MINVALUE -9223372036854775808 START WITH 1"
            : $"CREATE GENERATOR {generatorName}";
        await db.Database.ExecuteSqlRawAsync(ddlCrear, cancellationToken);
    }

    /// <summary>
    /// Valor actual de la secuencia (último emitido).
    /// </summary>
    public async Task<int> ActualAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default)
    {
        ValidarNombre(db, generatorName);
        // On PostgreSQL an is_called of false means last_value has not been handed out yet, so the
        // last emitted value is taken as one less. A fresh sequence starting at 1 gives 0.
        // GEN_ID(name, 0) reads Firebird without changing it.
        string sql = EsPostgres(db)
            ? $"SELECT CASE WHEN is_called THEN last_value ELSE last_value - 1 END FROM {generatorName.ToLowerInvariant()}"
            : $"SELECT GEN_ID({generatorName}, 0) FROM RDB$DATABASE";
        return await ExecuteScalarIntAsync(db, sql, cancellationToken);
    }

    /// <summary>
    /// Fija el valor actual de la secuencia.
    /// </summary>
    public async Task FijarAsync(SabioDbContext.SabioDbContext db, string generatorName, int valor, CancellationToken cancellationToken = default)
    {
        ValidarNombre(db, generatorName);
        if (EsPostgres(db))
            // setval(nombre, valor, true): el próximo nextval devuelve valor+1.
            await ExecuteScalarLongAsync(db, $"SELECT setval('{generatorName.ToLowerInvariant()}', {valor}, true)", cancellationToken);
        else
            await db.Database.ExecuteSqlRawAsync($"SET GENERATOR {generatorName} TO {valor}", cancellationToken);
    }

    /// <summary>
    /// The check is a case-insensitive substring match on the provider name; a null name counts as
    /// empty and so as not PostgreSQL.
    /// </summary>
    private static bool EsPostgres(SabioDbContext.SabioDbContext db) =>
        (db.Database.ProviderName ?? string.Empty).Contains("Npgsql", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is the shared guard for the newer methods: the context must not be null, and the name
    /// must be non-blank and match the identifier pattern.
    /// </summary>
    private static void ValidarNombre(SabioDbContext.SabioDbContext db, string generatorName)
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db));
        if (string.IsNullOrWhiteSpace(generatorName))
            throw new ArgumentException("El nombre del generador no puede estar vacío.", nameof(generatorName));
        ValidateGeneratorIdentifier(generatorName);
    }

    /// <summary>
    /// Variante de PeekByNameAsync que, si la consulta falla, crea la secuencia y vuelve a consultar.
    /// En modo vitrina de solo lectura devuelve 1 sin crear nada.
    /// </summary>
    public async Task<int> PeekCreandoByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any DbException from the peek leads to a creation attempt, not only the error for a
            // missing sequence.
            return await PeekByNameAsync(db, generatorName, cancellationToken);
        }
        catch (DbException noExisteOReintento)
        {
            if (VitrinaSoloLectura.Aplica(db))
            {
                return 1;
            }
            // The same provider test as EsPostgres, written out inline.
            bool esPostgres = (db.Database.ProviderName ?? string.Empty).Contains("Npgsql", StringComparison.OrdinalIgnoreCase);
            // En Postgres los identificadores sin comillas se pliegan a minúscula.
            string nombre = esPostgres ? generatorName.ToLowerInvariant() : generatorName.ToUpperInvariant();

            try
            {
                // CREATE SEQUENCE is used for both providers, and on Firebird the name is
                // upper-cased first.
                string ddlCrear = "CREATE SEQUENCE " + nombre;
                await ExecuteDdlAsync(db, ddlCrear, cancellationToken);
                MyLogger.logger.Warning(noExisteOReintento, "El generador {Generador} no existía: se creó.", nombre);
            }
            catch (DbException)
            {
                // Ya existía o un proceso paralelo ya la creó.
            }

            // The retry is not wrapped, so if the sequence still cannot be read the second
            // DbException reaches the caller.
            return await PeekByNameAsync(db, generatorName, cancellationToken);
        }
    }

    /// <summary>
    /// Runs a statement with no result on the context's connection, using the same
    /// borrow-open-close pattern as the scalar helpers.
    /// </summary>
    private static async Task ExecuteDdlAsync(SabioDbContext.SabioDbContext db, string ddl, CancellationToken cancellationToken)
    {
        DbConnection connection = db.Database.GetDbConnection();
        // ownedConnection records whether this method opened the connection, so it only closes
        // what it opened and leaves an EF-managed open connection alone.
        bool ownedConnection = false;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
            ownedConnection = true;
        }

        try
        {
            // Passing the context's current transaction makes the command run inside it, where it
            // can see uncommitted work from the same unit of work.
            DbTransaction? transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            await connection.ExecuteAsync(new CommandDefinition(ddl, transaction: transaction, cancellationToken: cancellationToken));
        }
        finally
        {
            if (ownedConnection)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// QuerySingleAsync throws when the statement returns no row or more than one, so every
    /// statement sent here must return exactly one row.
    /// </summary>
    private static async Task<long> ExecuteScalarLongAsync(SabioDbContext.SabioDbContext db, string sql, CancellationToken cancellationToken)
    {
        DbConnection connection = db.Database.GetDbConnection();
        bool ownedConnection = false;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
            ownedConnection = true;
        }

        try
        {
            DbTransaction? transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            CommandDefinition command = new CommandDefinition(
                sql,
                transaction: transaction,
                cancellationToken: cancellationToken);

            return await connection.QuerySingleAsync<long>(command);
        }
        finally
        {
            if (ownedConnection)
                await connection.CloseAsync();
        }
    }

    private static async Task<int> ExecuteScalarIntAsync(SabioDbContext.SabioDbContext db, string sql, CancellationToken cancellationToken, object? parametros = null)
    {
        DbConnection connection = db.Database.GetDbConnection();
        bool ownedConnection = false;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
            ownedConnection = true;
        }

        try
        {
            DbTransaction? transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            CommandDefinition command = new CommandDefinition(
                sql,
                parametros,
                transaction: transaction,
                cancellationToken: cancellationToken);

            return await connection.QuerySingleAsync<int>(command);
        }
        finally
        {
            if (ownedConnection)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// The pattern requires a letter first, then only letters, digits or underscores.
    /// "GEN_CLIENTES" passes, while "1ABC", "a-b", quoted or schema-qualified names are rejected
    /// before reaching SQL.
    /// </summary>
    private static void ValidateGeneratorIdentifier(string name)
    {
        if (!GeneratorNameRegex().IsMatch(name))
            throw new ArgumentException($"Nombre de generador no permitido: {name}", nameof(name));
    }

    /// <summary>
    /// The match uses CultureInvariant and accepts ASCII letters only.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex GeneratorNameRegex();

    /// <summary>
    /// Firebird is checked before Npgsql. For Firebird the increment is written into GEN_ID, and
    /// for PostgreSQL it is ignored because nextval always applies the sequence's configured
    /// increment.
    /// </summary>
    private static string BuildSql(string? providerName, string generatorName, int increment)
    {
        if (string.IsNullOrEmpty(providerName))
            throw new NotSupportedException("No se pudo determinar el proveedor de base de datos.");

        if (providerName.Contains("Firebird", StringComparison.OrdinalIgnoreCase))
            return $"SELECT GEN_ID({generatorName}, {increment}) FROM RDB$DATABASE";

        if (providerName.Contains("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            string seq = generatorName.ToLowerInvariant();
            // The lower-cased name is quoted as a string that PostgreSQL resolves as a relation
            // name, which matches the folded name of an unquoted CREATE SEQUENCE.
            return $"SELECT nextval('{seq}')";
        }

        throw new NotSupportedException(
            $"Secuencia PK no configurada para el proveedor '{providerName}'. Ampliar {nameof(PkSequenceService)}.{nameof(BuildSql)}.");
    }

    private static string BuildPeekSql(string? providerName, string generatorName)
    {
        if (string.IsNullOrEmpty(providerName))
            throw new NotSupportedException("No se pudo determinar el proveedor de base de datos.");

        if (providerName.Contains("Firebird", StringComparison.OrdinalIgnoreCase))
            return $"SELECT GEN_ID({generatorName}, 0) + 1 FROM RDB$DATABASE";

        if (providerName.Contains("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            string seq = generatorName.ToLowerInvariant();
            // Reading the sequence as a table does not advance it. When is_called is false,
            // last_value itself is the next value, so nothing is added.
            return $"SELECT CASE WHEN is_called THEN last_value + 1 ELSE last_value END FROM {seq}";
        }

        throw new NotSupportedException(
            $"Peek de secuencia no configurado para el proveedor '{providerName}'. Ampliar {nameof(PkSequenceService)}.{nameof(BuildPeekSql)}.");
    }
}
