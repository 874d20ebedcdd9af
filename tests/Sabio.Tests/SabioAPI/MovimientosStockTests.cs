/*
 * Integration tests for MovimientosStockService.GrabarAsync against a real PostgreSQL database.
 * The shared Base fixture drops, recreates and seeds that database once for the whole class. Each
 * test builds the service through Servicio, which wires a context factory on that database,
 * PkSequenceService and Doble-built collaborators, one of them answering the stock voucher config
 * call. Results are read back through a fresh context with AsNoTracking, so only committed rows
 * are seen. The fixture is shared, so each test uses its own NROCOM to keep its rows apart.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Stock;
using SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Movimientos de mercadería sobre PostgreSQL: el grabado de un comprobante de stock (cabecera en
/// MOV_ARTICULOS, líneas en DET_MOV_ARTICULOS, NROINT de las secuencias) y su anulación entera cuando
/// una línea falla.
/// </summary>
public class MovimientosStockTests : IClassFixture<MovimientosStockTests.Base>
{
    /// <summary>
    /// Runs once per test class through IClassFixture, so every test starts from the same seeded
    /// database and sees the rows the earlier tests wrote.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_movstock";
        private static readonly string[] Tablas = { "MOV_ARTICULOS", "DET_MOV_ARTICULOS", "ARTICULOS", "USUARIOS", "SERIALES" };

        public Base()
        {
            // Set before any Npgsql connection opens, because it is process-wide and fixes how
            // DateTime values map to timestamp columns.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) drops the database even while connections from an earlier run are
                // still open.
                using var drop = new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_movstock WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_movstock", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The model's create script is split on semicolon plus newline into single statements;
            // only CREATE TABLE statements for the names in Tablas run, so indexes, keys between
            // tables and every other table are skipped.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every non-key column in the public schema, so the seed rows can
            // leave most columns unset.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // Only CREATE TABLE statements were taken from the script, so the sequences that give
            // header and line NROINT are created here.
            db.Database.ExecuteSqlRaw("CREATE SEQUENCE gen_num_mov_articulos; CREATE SEQUENCE gen_num_det_mov_articulos;");
            // User 5 matches the UserId claim in Servicio and deposit 1 matches the request, so
            // the header is expected back with Respon 5 and Deposi 1.
            db.Usuarios.Add(new UsuariosModel { Numero = 5, Nombre = "OPERARIO", Deposi = 1 });
            // Ubicac 4 is the position a line takes when its own Ubicar is 0, as the first test
            // checks.
            db.Articulos.Add(new ArticulosModel { Codigo = "A1", Descri = "ARTICULO UNO", Ubicac = 4 });
            db.Articulos.Add(new ArticulosModel { Codigo = "S1", Descri = "CON SERIE", Ubicac = 4, Conser = true });
            // Serial 7 belongs to B1, not to S1, which the last test uses to get a rejection.
            db.Seriales.Add(new SerialesModel { Numint = 7, Serial = "X7", Codart = "B1" });
            db.SaveChanges();
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>
    /// Takes the fixture only so xUnit builds it before the tests run; the instance is not kept.
    /// </summary>
    public MovimientosStockTests(Base datos) { }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// When quitarCache is given, it answers the cache's RemoveAsync calls. The config answer
    /// echoes the requested voucher code (argument 1) with Tipo 3, sign "+" and serial numbers
    /// required.
    /// </summary>
    private static MovimientosStockService Servicio(Func<object?[]?, object?>? quitarCache = null) => new(
        new Fabrica(),
        Doble<ISistemaConfigService>.Con(new()
        {
            ["GetConfigComprobanteStockAsync"] = a => Task.FromResult(new ComprobanteStockConfigDTO
            {
                Codigo = (string)a![1]!, Tabla = "MOV_ARTICULOS", Tipo = 3, SignoStock = "+", ExigeNrosSeries = true
            }),
        }),
        new PkSequenceService(),
        Doble<IStockService>.Con(new()),
        new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "demo"), new Claim("UserId", "5"), new Claim("TipoUsuario", "0") }, "test"))
            }
        },
        Doble<ICacheService>.Con(quitarCache is null ? new() : new() { ["RemoveAsync"] = quitarCache }),
        Doble<IStockDisponibleSnapshotService>.Con(new()),
        Doble<IUseCaseEventLogService>.Con(new()));

    /// <summary>
    /// Every line asks for 3 units with Stkfis 10 and Ubicar 0, so the article's own position is
    /// used.
    /// </summary>
    private static GrabarMovStockRequest Pedido(string nrocom, params string[] articulos) => new()
    {
        Compro = "AJU",
        Deposito = 1,
        Fecha = new DateTime(2026, 3, 2),
        Observ = "Ajuste de inventario",
        NrocomManual = nrocom,
        Lineas = articulos.Select(a => new MovStockLineaDTO { Codart = a, Cantidad = 3, Stkfis = 10, Ubicar = 0 }).ToList()
    };

    [Fact]
    public async Task Grabar_un_movimiento_deja_cabecera_y_lineas()
    {
        var r = await Servicio().GrabarAsync(Pedido("0001", "A1"));

        Assert.True(r.Success, r.Error);
        using var db = Base.Nuevo();
        var mov = db.Mov_Articulos.AsNoTracking().Single(m => m.Nroint == r.Nroint);
        // Respon ?? 0 makes a missing responsible user fail the comparison with 5 instead of
        // throwing.
        Assert.Equal(("AJU", "0001", (short)1, (short)5), (mov.Compro, mov.Nrocom, mov.Deposi, mov.Respon ?? 0));
        var linea = db.Det_Mov_Articulos.AsNoTracking().Single(d => d.Nroint == r.Nroint);
        // Sin posición en la línea toma la del artículo.
        Assert.Equal(("A1", 3m, 4, 10m), (linea.Articu, linea.Cantid ?? 0, linea.Ubicar, linea.Stkfis ?? 0));
    }

    [Fact]
    public async Task Una_linea_con_articulo_inexistente_anula_todo_el_movimiento()
    {
        // A1 is valid and NOEXISTE is not; no header with NROCOM 0002 may remain, so the A1 line
        // already handled is rolled back too.
        var r = await Servicio().GrabarAsync(Pedido("0002", "A1", "NOEXISTE"));

        Assert.False(r.Success);
        Assert.Equal("No encontré el artículo NOEXISTE.", r.Error);
        using var db = Base.Nuevo();
        Assert.False(db.Mov_Articulos.AsNoTracking().Any(m => m.Nrocom == "0002"));
    }

    [Fact]
    public async Task Un_fallo_del_cache_despues_del_commit_no_anula_lo_grabado()
    {
        // The cache removal throws; the movement must still be committed and the result reported
        // as a success.
        var r = await Servicio(_ => throw new InvalidOperationException("cache caído")).GrabarAsync(Pedido("0003", "A1"));

        Assert.True(r.Success, r.Error);
        using var db = Base.Nuevo();
        Assert.True(db.Mov_Articulos.AsNoTracking().Any(m => m.Nroint == r.Nroint && m.Nrocom == "0003"));
    }

    [Fact]
    public async Task Un_serial_de_otro_articulo_no_se_acepta_en_la_linea()
    {
        var pedido = Pedido("0004", "S1");
        // Nroser 7 exists in SERIALES but is recorded for B1, so looking it up for S1 fails.
        pedido.Lineas[0].Nroser = 7;
        var r = await Servicio().GrabarAsync(pedido);

        Assert.Equal("No encontré el serial del artículo S1.", r.Error);
    }
}
