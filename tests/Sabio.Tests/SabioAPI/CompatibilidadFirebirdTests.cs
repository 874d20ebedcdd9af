/*
 * Exercises the Firebird-compatibility helpers without a Firebird server. The text and value
 * checks run offline, the model test only builds EF models for Npgsql and SQLite, and the registry
 * test runs EF over an in-memory SQLite database with ConsultasEnCursoInterceptor attached. Pool
 * feeds retry limits into FirebirdTransientOperationRetry, and each retry test counts calls
 * through a captured variable.
 */
using System.Data;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using SabioAPI.GlobalUsings;
using SabioAPI.Services;
using SabioAPI.Services.Diagnostics;
using SabioAPI.Services.Esquema;
using Xunit;

namespace Sabio.Tests.SabioAPI;

// The Firebird-compatibility layer of the services root: raw SQL translated for Postgres, rows read
// back as Firebird gave them, the model adjusted per engine, the Firebird retry rule and the
// in-flight query registry fed by the EF interceptor.
public class CompatibilidadFirebirdTests
{
    [Fact]
    public void TraductorFirebird_FirstSkip_pasan_a_LimitOffset()
    {
        // FIRST and SKIP are removed, a line break follows SELECT, and LIMIT/OFFSET are appended;
        // SQL without them comes back unchanged.
        Assert.Equal("SELECT\ncodigo FROM cuentas LIMIT 10 OFFSET 20", TraductorFirebird.ParaPostgres("SELECT FIRST 10 SKIP 20 codigo FROM cuentas"));
        Assert.Equal("SELECT codigo FROM cuentas", TraductorFirebird.ParaPostgres("SELECT codigo FROM cuentas"));
    }

    [Fact]
    public void Sql_solo_traduce_en_Postgres()
    {
        const string sql = "SELECT FIRST 5 codigo FROM cuentas";
        // Only the connection's type decides whether to translate, so unopened connections are
        // enough.
        Assert.Equal("SELECT\ncodigo FROM cuentas LIMIT 5", LecturaComoFirebird.Sql(sql, new Npgsql.NpgsqlConnection()));
        Assert.Equal(sql, LecturaComoFirebird.Sql(sql, new Microsoft.Data.Sqlite.SqliteConnection()));
    }

    [Fact]
    public void Columnas_y_valores_como_Firebird()
    {
        // True upper-cases the name unless the SQL quotes that alias, as in the third case.
        Assert.Equal("SALDO", LecturaComoFirebird.Columna("saldo", true));
        Assert.Equal("saldo", LecturaComoFirebird.Columna("saldo", false));
        Assert.Equal("saldo", LecturaComoFirebird.Columna("saldo", true, "SELECT 1 AS \"saldo\""));
        // Decimal drops trailing zeros, so 12.5000 comes back as 12.5.
        Assert.Equal("12.5", LecturaComoFirebird.Decimal(12.5000m).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // With true a DateOnly becomes a DateTime at midnight; with false it is returned as is.
        Assert.Equal(new DateTime(2024, 3, 1), LecturaComoFirebird.Valor(new DateOnly(2024, 3, 1), true));
        Assert.Equal(new DateOnly(2024, 3, 1), LecturaComoFirebird.Valor(new DateOnly(2024, 3, 1), false));
    }

    [Fact]
    public void Ajustar_tabla_en_Postgres()
    {
        var tabla = new DataTable();
        tabla.Columns.Add("codigo", typeof(string));
        tabla.Columns.Add("fecha", typeof(DateOnly));
        tabla.Columns.Add("importe", typeof(decimal));
        tabla.Rows.Add("A", new DateOnly(2024, 1, 2), 3.1000m);
        tabla.Rows.Add("B", DBNull.Value, 2m);
        tabla.AcceptChanges();

        // Columns are upper-cased, the DateOnly column becomes DateTime with DBNull kept, and
        // decimals lose trailing zeros.
        LecturaComoFirebird.Ajustar(tabla, true);

        Assert.Equal(new[] { "CODIGO", "FECHA", "IMPORTE" }, tabla.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(DateTime), tabla.Columns["FECHA"]!.DataType);
        Assert.Equal(new DateTime(2024, 1, 2), tabla.Rows[0]["FECHA"]);
        Assert.Equal(DBNull.Value, tabla.Rows[1]["FECHA"]);
        Assert.Equal("3.1", ((decimal)tabla.Rows[0]["IMPORTE"]).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Even after these edits the table reports no pending changes.
        Assert.Null(tabla.GetChanges());
    }

    /// <summary>
    /// Only EfRetryMaxCount and EfRetryMaxDelaySeconds vary; the other members return fixed values.
    /// </summary>
    private sealed class Pool(int reintentos, int segundos) : IConnectionPoolConfiguration
    {
        public void AplicarConfiguracionPool(SylaVel.Entorno entorno) { }
        public string GenerarConnectionStringConPooling(string user, string pass, string database, string server, int port) => "";
        public string GenerarConnectionStringPostgres(EmpresaConfig config) => "";
        public bool Pooling => true;
        public int MaxPoolSize => 1;
        public int MinPoolSize => 0;
        public int ConnectionLifeTime => 0;
        public int ConnectionTimeout => 0;
        public int EfRetryMaxCount => reintentos;
        public int EfRetryMaxDelaySeconds => segundos;
    }

    [Fact]
    public void Reintento_Firebird_solo_ante_cortes_y_hasta_el_tope()
    {
        int veces = 0;
        // The count is of retries, so 0 means a single call and 1 means two calls.
        Assert.Throws<SocketException>(() => FirebirdTransientOperationRetry.Execute<int>(new Pool(0, 1), () => { veces++; throw new SocketException(); }));
        Assert.Equal(1, veces);

        veces = 0;
        Assert.Throws<SocketException>(() => FirebirdTransientOperationRetry.Execute<int>(new Pool(1, 1), () => { veces++; throw new SocketException(); }));
        Assert.Equal(2, veces);

        veces = 0;
        // An exception other than SocketException is thrown at once, even with retries left.
        Assert.Throws<InvalidOperationException>(() => FirebirdTransientOperationRetry.Execute<int>(new Pool(3, 1), () => { veces++; throw new InvalidOperationException(); }));
        Assert.Equal(1, veces);

        veces = 0;
        // The first call fails and the second returns 7, so one retry is enough and its value is
        // passed back.
        Assert.Equal(7, FirebirdTransientOperationRetry.Execute(new Pool(3, 1), () => ++veces < 2 ? throw new SocketException() : 7));
        Assert.Equal(2, veces);
    }

    [Fact]
    public void Modelo_en_minusculas_solo_en_Postgres()
    {
        // The customizer is swapped in so that the model depends on the provider; reading db.Model
        // builds it without opening a connection.
        static IModel Modelo(DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext> b)
        {
            b.ReplaceService<IModelCustomizer, SabioModelCustomizer>();
            using var db = new global::SabioDbContext.SabioDbContext(b.Options);
            return db.Model;
        }

        var pg = Modelo(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseNpgsql("Host=127.0.0.1;Database=x;Username=x;Password=x"));
        var articuloPg = pg.FindEntityType(typeof(global::SabioDbContext.ArticulosModel))!;
        // On Npgsql both the table name and the column type are lower case.
        Assert.Equal("articulos", articuloPg.GetTableName());
        Assert.Equal("numeric(15,4)", articuloPg.FindProperty(nameof(global::SabioDbContext.ArticulosModel.Cosrep))!.GetColumnType());

        // Any other provider keeps upper-case names and types.
        var otro = Modelo(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite("Data Source=:memory:"));
        var articulo = otro.FindEntityType(typeof(global::SabioDbContext.ArticulosModel))!;
        Assert.Equal("ARTICULOS", articulo.GetTableName());
        Assert.Equal("NUMERIC(15,4)", articulo.FindProperty(nameof(global::SabioDbContext.ArticulosModel.Cosrep))!.GetColumnType());
    }

    private sealed class Fila
    {
        public int Id { get; set; }
    }

    private sealed class Contexto(DbContextOptions<Contexto> o) : DbContext(o)
    {
        public DbSet<Fila> Filas => Set<Fila>();
    }

    [Fact]
    public async Task Consultas_en_curso_anota_lee_retira_falla_y_corta()
    {
        // The connection stays open because an in-memory SQLite database lasts only while its
        // connection does, and the context reuses it.
        using var conexion = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using var db = new Contexto(new DbContextOptionsBuilder<Contexto>().UseSqlite(conexion)
            .AddInterceptors(ConsultasEnCursoInterceptor.Instancia).Options);
        db.Database.EnsureCreated();
        db.Filas.AddRange(new Fila { Id = 1 }, new Fila { Id = 2 });
        db.SaveChanges();

        // Queries issued after Empezar are listed in the registry under this pedido's Id.
        var pedido = ConsultasEnCurso.Empezar("GET /prueba");
        try
        {
            bool leyendo = false;
            // While rows are being read, the entry is marked Leyendo; once enumeration ends, it is
            // removed.
            await foreach (var _ in db.Filas.AsAsyncEnumerable())
                leyendo |= ConsultasEnCurso.Todos().Any(c => c.PedidoId == pedido.Id && c.Leyendo);
            Assert.True(leyendo);
            Assert.DoesNotContain(ConsultasEnCurso.Todos(), c => c.PedidoId == pedido.Id);

            // A failing command leaves its text in UltimoError and is removed from the registry as
            // well.
            Assert.ThrowsAny<Exception>(() => db.Database.ExecuteSqlRaw("SELECT * FROM NO_EXISTE"));
            Assert.Contains("NO_EXISTE", pedido.UltimoError);
            Assert.DoesNotContain(ConsultasEnCurso.Todos(), c => c.PedidoId == pedido.Id);

            // After Cortar, the next query of this pedido ends in cancellation.
            ConsultasEnCurso.Cortar(pedido);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => db.Filas.ToListAsync());
        }
        finally
        {
            // Runs in finally because the registry is static and shared, so a failing assert must
            // not leave this pedido behind.
            ConsultasEnCurso.Terminar(pedido);
        }
    }
}
