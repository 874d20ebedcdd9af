/*
 * Runs Firebird-only jobs against a live server located through environment variables. One job is
 * the SQL console, with transactions kept open across calls. Another builds a database from object
 * scripts and restores a dropped column through the schema CLI. Three server-free checks cover the
 * structure diff's JSON round trip, the diff of a changed primary key, and model import of a
 * foreign-key column. Each database test creates or overwrites its own file named after the test,
 * so the tests don't depend on each other's data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.Consola.Estructura;
using SabioAPI.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Consola;
using SabioAPI.Services.Consola.Catalog;
using SabioAPI.Services.Consola.Estructura;
using SabioAPI.Services.Consola.Estructura.Modelo;
using SabioAPI.Services.Consola.Executors;
using SabioAPI.Services.Esquema;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// The Firebird-only jobs against the Firebird 3 server that .ci/run installs and starts: SABIO_FB_HOST,
/// SYSDBA as ISC_USER/ISC_PASSWORD (read from the package's SYSDBA.password), databases in SABIO_FB_DIR
/// (a folder the server's user writes in).
/// </summary>
public class FirebirdServidorTests
{
    /// <summary>
    /// Host and user fall back to defaults. The password and the database folder have none and
    /// throw when unset, so a missing server setup fails at first use.
    /// </summary>
    private static string Host => Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost";
    private static string Usuario => Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA";
    private static string Clave => Environment.GetEnvironmentVariable("ISC_PASSWORD")
        ?? throw new InvalidOperationException("Falta ISC_PASSWORD: estas pruebas corren con el servidor Firebird que arranca .ci/run.");
    /// <summary>
    /// The database file is "fb30-" plus the given name, e.g. Base("consola") gives
    /// "fb30-consola.fdb" inside SABIO_FB_DIR.
    /// </summary>
    private static string Base(string nombre) => Path.Combine(
        Environment.GetEnvironmentVariable("SABIO_FB_DIR") ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."),
        "fb30-" + nombre + ".fdb");

    [Fact]
    public async Task Consola_sql_select_e_insert_en_transaccion_con_commit_y_con_rollback()
    {
        // The file is addressed through the server as host:path, and overwrite: true replaces a
        // file left by an earlier run.
        string cadena = VolcadoEsquema.Cadena(Host + ":" + Base("consola"), Usuario, Clave);
        await FbConnection.CreateDatabaseAsync(cadena, overwrite: true);
        await using (var cn = new FbConnection(cadena))
        {
            await cn.OpenAsync();
            await new FbCommand("CREATE TABLE RUBROS (NUMERO SMALLINT NOT NULL PRIMARY KEY, NOMBRE VARCHAR(40))", cn).ExecuteNonQueryAsync();
        }
        // A minimal container with only what the console resolves, and one company alias
        // "fbconsola" pointing at the same database file. The registries and blob store are
        // singletons; the executor, catalog and console are scoped.
        var servicios = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Settings:Empresas:fbconsola:Motor"] = "Firebird",
                ["Settings:Empresas:fbconsola:server"] = Host,
                ["Settings:Empresas:fbconsola:database"] = Base("consola"),
                ["Settings:Empresas:fbconsola:user"] = Usuario,
                ["Settings:Empresas:fbconsola:pass"] = Clave,
            }).Build())
            .AddSingleton<IConfiguracionEmpresasService, ConfiguracionEmpresasService>()
            // StartUp's pool defaults (Settings:ConnectionPool left out).
            .Configure<ConnectionPoolOptions>(o => { o.Pooling = true; o.MaxPoolSize = 300; o.ConnectionLifeTime = 60; o.ConnectionTimeout = 15; o.Charset = "ISO8859_1"; })
            .AddSingleton<IConnectionPoolConfiguration, ConnectionPoolConfigurationService>()
            .AddSingleton<IHttpContextAccessor, HttpContextAccessor>()
            .AddMemoryCache().AddOptions<ConsolaSqlOptions>().Services
            .AddSingleton<ExecutionRegistry>().AddSingleton<SqlBlobTempStore>().AddSingleton<ConsoleTransactionRegistry>()
            .AddScoped<FirebirdSqlConsoleExecutor>().AddScoped<ISqlCatalogService, FirebirdSqlCatalogService>()
            .AddScoped<ISqlConsoleService, SqlConsoleService>()
            .BuildServiceProvider();
        // ISqlConsoleService is registered as scoped, so it is resolved from a scope rather than
        // from the root provider.
        var consola = servicios.CreateScope().ServiceProvider.GetRequiredService<ISqlConsoleService>();

        // Each Guid names its own transaction session; statements sent with the same id join that
        // session's open transaction.
        Guid conCommit = Guid.NewGuid(), conRollback = Guid.NewGuid();
        await consola.EjecutarAsync(new SqlExecRequestDTO
        {
            Alias = "fbconsola", TransactionSessionId = conCommit,
            Statements = [new() { Sql = "INSERT INTO RUBROS VALUES (901, 'uno')" }, new() { Sql = "INSERT INTO RUBROS VALUES (902, 'dos')" }],
        }, CancellationToken.None);
        // Both inserts stay pending until the session is closed. confirmar true commits and false
        // rolls back, so afterwards 901 and 902 remain and 903 is gone.
        Assert.Equal(2, consola.EstadoTransaccion(conCommit).PendingStatements);
        Assert.True((await consola.CerrarTransaccionAsync(conCommit, confirmar: true)).Success);
        await consola.EjecutarAsync(new SqlExecRequestDTO { Alias = "fbconsola", TransactionSessionId = conRollback, Sql = "INSERT INTO RUBROS VALUES (903, 'tres')" }, CancellationToken.None);
        Assert.True((await consola.CerrarTransaccionAsync(conRollback, confirmar: false)).Success);

        // With no TransactionSessionId the select runs on its own and sees only the committed rows
        // 901 and 902.
        var filas = await consola.EjecutarAsync(new SqlExecRequestDTO { Alias = "fbconsola", Sql = "SELECT NUMERO FROM RUBROS ORDER BY NUMERO" }, CancellationToken.None);
        Assert.Equal(new[] { 901, 902 }, filas.Rows.Select(r => Convert.ToInt32(r[0])));
        // A mistake comes back as the server's message, not as rows.
        var duplicada = await consola.EjecutarAsync(new SqlExecRequestDTO { Alias = "fbconsola", Sql = "INSERT INTO RUBROS VALUES (901, 'otra')" }, CancellationToken.None);
        // Inserting 901 again breaks the primary key, so Success is false and Error.Detail carries
        // the server's message text.
        Assert.False(duplicada.Success);
        Assert.Contains("PRIMARY or UNIQUE KEY", duplicada.Error!.Detail);
    }

    [Fact]
    public async Task Construir_arma_la_base_con_sus_claves_y_plan_aplicar_repone_lo_que_falta()
    {
        // ruta is the host:path form that the CLI takes; cadena is the connection string built
        // from it.
        string ruta = Host + ":" + Base("construir"), cadena = VolcadoEsquema.Cadena(ruta, Usuario, Clave);
        // CarpetaObjetos locates the object scripts under the test's output folder, and
        // reemplazar: true rebuilds over an existing file.
        var r = await ConstruccionFirebird.ConstruirAsync(cadena, ConstruccionFirebird.CarpetaObjetos(AppContext.BaseDirectory), reemplazar: true, CancellationToken.None);
        // Only the foreign keys whose names pass Firebird 3's 31 characters stay out.
        Assert.All(r.Fallidas, f => Assert.Contains("Name longer than database column size", f));
        await using (var cn = new FbConnection(cadena))
        {
            await cn.OpenAsync();
            // Three named primary keys must exist, and a table named PLAN, which is also a
            // Firebird SQL keyword, must have been created.
            var claves = new FbCommand("SELECT COUNT(*) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$CONSTRAINT_NAME IN ('PK_STOCK', 'PK_PARAMES', 'PK_PERUSUARIOS')", cn);
            Assert.Equal(3, Convert.ToInt32(await claves.ExecuteScalarAsync()));
            Assert.Equal(1, Convert.ToInt32(await new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = 'PLAN'", cn).ExecuteScalarAsync()));
        }

        // The process id in the file name keeps concurrent test processes from writing the same
        // dump.
        string schema = Path.Combine(Path.GetTempPath(), $"fb30-schema-{Environment.ProcessId}.xml");
        string[] acceso = ["--usuario", Usuario, "--clave", Clave];
        // "volcar" dumps the built database's schema to the XML file; exit code 0 means it
        // succeeded.
        Assert.Equal(0, await EsquemaCli.EjecutarAsync(["volcar", "--base", ruta, "--salida", schema, .. acceso]));
        await using (var cn = new FbConnection(cadena))
        {
            await cn.OpenAsync();
            // Dropping RUBROS.CENDIV makes the live database differ from the dump by one column.
            await new FbCommand("ALTER TABLE RUBROS DROP CENDIV", cn).ExecuteNonQueryAsync();
        }
        // Closes the pooled connections this test opened before the CLI alters the database.
        FbConnection.ClearAllPools();
        // "plan" compares the dump with the live database and --aplicar runs the changes; the
        // query below checks that CENDIV is back.
        Assert.Equal(0, await EsquemaCli.EjecutarAsync(["plan", "--schema", schema, "--base", ruta, "--aplicar", .. acceso]));

        await using (var cn = new FbConnection(cadena))
        {
            await cn.OpenAsync();
            var columna = new FbCommand("SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME = 'RUBROS' AND RDB$FIELD_NAME = 'CENDIV'", cn);
            Assert.Equal(1, Convert.ToInt32(await columna.ExecuteScalarAsync()));
        }
    }

    [Fact]
    public void Aplicar_lee_los_items_como_los_escribe_analizar()
    {
        // analizar writes its events with JsonStringEnumConverter; aplicar binds its body with the web defaults.
        var escritos = JsonSerializer.Serialize(new EstructuraAplicarRequestDTO
        {
            Alias = "x", Items = [new() { Accion = EstructuraAccion.Modificar, Categoria = EstructuraCategoria.Generador, Objeto = "GEN_CHE" }],
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } });
        // With the string enum converter the enums are written by name, e.g. "Generador" rather
        // than a number.
        Assert.Contains("\"Generador\"", escritos);

        // Reading back uses only the web defaults, with no converter. This yields the same enums
        // only if the DTO's enum types or properties declare their own string handling.
        var leidos = JsonSerializer.Deserialize<EstructuraAplicarRequestDTO>(escritos, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(EstructuraCategoria.Generador, leidos.Items[0].Categoria);
        Assert.Equal(EstructuraAccion.Modificar, leidos.Items[0].Accion);
    }

    [Fact]
    public void Analizar_repone_la_foranea_igual_que_borra_el_cambio_de_clave_primaria()
    {
        // B's foreign key to A is the same in both schemas; A's primary key changes, and its script drops it.
        DbSchemaModel Esquema(params string[] pk) => new()
        {
            Tables = [new("A"), new("B")],
            PrimaryKeys = [.. pk.Select((c, i) => new PkColumnaInfo("A", c, "PK_A", i + 1))],
            ForeignKeys = [new("B", "FK_B_A")],
            ForeignKeyColumns = [new("B", "FK_B_A", "COD", "A", "COD", 1)],
        };
        // The old schema keys A on ID and the new one on ID and SUC, while B's foreign key FK_B_A
        // stays identical in both.
        var items = SchemaDiffEngine.Comparar(Esquema("ID"), Esquema("ID", "SUC"), CancellationToken.None)
            .Select(e => e.Item).OfType<EstructuraDiffItemDTO>().ToList();
        // Changing A's key means dropping FK_B_A, which depends on it, so the diff must also emit
        // a Crear item that adds FK_B_A back.
        Assert.Contains(items, i => i.Categoria == EstructuraCategoria.PrimaryKey && i.Script.Contains("DROP CONSTRAINT FK_B_A"));
        Assert.Contains(items, i => i.Categoria == EstructuraCategoria.ForeignKey && i.Accion == EstructuraAccion.Crear && i.Objeto == "FK_B_A");
    }

    [Fact]
    public void Importar_la_columna_foranea_que_admite_nulos_es_de_tipo_nullable()
    {
        // CLIENTE is both a column of FACTURAS and the sole column of its foreign key to CLIENTES;
        // the DataSet's Columns table is left empty.
        var tabla = new ConversionModelo.TablaBase { Nombre = "FACTURAS" };
        tabla.Columnas.Add(new("CLIENTE", "INTEGER", false, null, null));
        tabla.Foraneas.Add(new("FK_FACTURAS_CLIENTE", ["CLIENTE"], "CLIENTES", ["NUMERO"], "RESTRICT", "RESTRICT", null));
        var ds = new System.Data.DataSet();
        ds.Tables.Add("Columns");
        // Propiedad is private and static, so it is reached through reflection. If it is renamed,
        // GetMethod returns null and the call fails with a NullReferenceException.
        string propiedad = (string)typeof(ImportacionModelo).GetMethod("Propiedad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [ds, tabla, tabla.Columnas[0]])!;
        Assert.Contains("public int? Cliente { get; set; }", propiedad);
    }
}
