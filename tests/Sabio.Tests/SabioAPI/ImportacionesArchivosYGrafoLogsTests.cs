/*
 * Checks import services against PostgreSQL databases that each test drops and recreates. Only the
 * needed tables are created, by cutting their CREATE TABLE statements out of the EF Core model's
 * create script. It also runs the Graylog graph against a fake HTTP handler and parses one short
 * sales-file line. Tests that share a database name each do their own drop and create first, so
 * none relies on another's rows.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Importaciones;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Domain;
using Contexto = SabioDbContext.SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

// Import file layouts (ImportacionesAsistService.GrabarArchivosAsync) on PostgreSQL: several new layouts in one
// request get consecutive numbers. CRM log graph (GraylogSearchService.ObtenerGrafoAsync) by sampling: every
// product node counts its messages per level and the total is their sum.
public class ImportacionesArchivosYGrafoLogsTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_misc_importaciones";

    /// <summary>
    /// Each call opens a fresh context, and Fabrica returns one for any alias, so the service and
    /// the checks after it see the same database.
    /// </summary>
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    [Fact]
    public async Task Grabar_dos_archivos_nuevos_en_un_pedido_los_numera_seguidos()
    {
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            // FORCE drops the database even with sessions still open. ClearAllPools then discards
            // pooled connections to the dropped database, so the next open makes a new one.
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_misc_importaciones WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_misc_importaciones", con).ExecuteNonQuery();
        }
        NpgsqlConnection.ClearAllPools();
        using (var db = Nuevo())
        {
            // GenerateCreateScript gives the whole model's DDL; splitting on ";\n" and taking the
            // ARCHIVOSIMP statement creates only that table.
            var s = db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim())
                .First(x => x.StartsWith("CREATE TABLE \"ARCHIVOSIMP\" "));
            // ExecuteSqlRaw treats braces as format placeholders, so they are doubled to keep any
            // literal brace in the DDL.
            db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            // An existing layout with number 4 means the two new ones must get 5 and 6.
            db.Database.ExecuteSqlRaw("INSERT INTO \"ARCHIVOSIMP\" (\"NUMERO\", \"NOMBRE\", \"TIPO\", \"CONCAB\") VALUES (4, 'Previo', 'CSV', 0)");
        }
        var usuario = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) }
        };
        var servicio = new ImportacionesAsistService(new Fabrica(), usuario, Doble<IUseCaseEventLogService>.Con(new()));

        // Numero 0 marks each layout as new.
        var r = await servicio.GrabarArchivosAsync(new ImportacionArchivosGrabarRequestDTO
        {
            Archivos = new List<ImportacionArchivoDTO>
            {
                new() { Numero = 0, Nombre = "Rubros CSV", Tipo = "CSV", Concab = 1, Filacab = 1 },
                new() { Numero = 0, Nombre = "Rubros XLSX", Tipo = "EXCEL", Concab = 1, Filacab = 1 },
            }
        });

        Assert.True(r.Success, r.Error?.ToString());
        using var leer = Nuevo();
        // The pre-existing row keeps 4, and the new layouts take 5 and 6 in request order.
        Assert.Equal(new[] { (4, "Previo"), (5, "Rubros CSV"), (6, "Rubros XLSX") },
            leer.Archivosimp.OrderBy(a => a.Numero).AsEnumerable().Select(a => (a.Numero, a.Nombre)).ToArray());
    }

    // A header whose number is no longer in the database is saved under that number, and its lines with it.
    [Fact]
    public async Task Grabar_cabecera_con_numero_que_ya_no_existe_la_da_de_alta()
    {
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_misc_importaciones WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_misc_importaciones", con).ExecuteNonQuery();
        }
        NpgsqlConnection.ClearAllPools();
        using (var db = Nuevo())
            foreach (var s in db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim())
                .Where(x => x.StartsWith("CREATE TABLE \"IMPORTACIONES\" ") || x.StartsWith("CREATE TABLE \"DETIMPORTACIONES\" ")))
                db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
        var usuario = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) }
        };
        var servicio = new ImportacionesAsistService(new Fabrica(), usuario, Doble<IUseCaseEventLogService>.Con(new()));

        // Header 7 is not in the empty IMPORTACIONES table; its detail has Numero 0.
        var r = await servicio.GrabarAsync(new ImportacionGrabarRequestDTO
        {
            Cabecera = new ImportacionCabeceraDTO { Numero = 7, Nombre = "Rubros", Sistema = 0 },
            Detalles = new List<ImportacionDetalleDTO> { new() { Numero = 0, Numarc = 1, Tabla = "RUBROS", Accion = "INSERT", Orden = 1 } }
        });

        Assert.True(r.Success, r.Error?.ToString());
        using var leer = Nuevo();
        Assert.Equal((7, "Rubros"), leer.Importaciones.AsEnumerable().Select(i => (i.Numero, i.Nombre)).Single());
        // The detail row is stored with Numimp 7, the header's number.
        Assert.Equal(7, leer.Detimportaciones.Single().Numimp);
    }

    // An UPDATE import that sets an existing row's column to zero writes the zero, though it equals the blank row's value.
    [Fact]
    public async Task Actualizar_una_columna_a_cero_la_graba()
    {
        const string cadena = Servidor + ";Database=sabio_test_misc_importaciones_tabla";
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_misc_importaciones_tabla WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_misc_importaciones_tabla", con).ExecuteNonQuery();
        }
        Contexto Abrir() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(cadena).Options);
        using (var db = Abrir())
        {
            var s = db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim())
                .First(x => x.StartsWith("CREATE TABLE \"BANCOS\" "));
            db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            db.Database.ExecuteSqlRaw("INSERT INTO \"BANCOS\" (\"NUMERO\", \"NOMBRE\", \"CUENTA\") VALUES (1, 'Nacion', 5)");
        }
        // Key "1" selects BANCOS row NUMERO 1, and CUENTA is set to "0" over its stored 5.
        var plan = new ImportacionesMapeo.Plan { Tabla = "BANCOS", Accion = "UPDATE" };
        var fila = new ImportacionesMapeo.Fila { Numero = 1, Clave = "1" };
        fila.Valores["CUENTA"] = "0";
        plan.Filas.Add(fila);

        using (var db = Abrir())
        {
            // Entidad looks up the BANCOS entity type and the returned tuple is compared as a
            // whole. SaveChangesAsync then writes what the context tracks.
            Assert.Equal((0, 1, 0), await ImportacionesTabla.AplicarAsync(db, ImportacionesTabla.Entidad(db, "BANCOS")!, plan));
            await db.SaveChangesAsync();
        }
        using var leer = Abrir();
        // Zero is stored even though it equals the blank row's value.
        Assert.Equal(0, leer.Bancos.Single(b => b.Numero == 1).Cuenta);
    }

    // Graylog stand-in: the aggregation answers an empty document (so the graph samples), the search two messages.
    private sealed class Graylog : HttpMessageHandler
    {
        /// <summary>
        /// Routes by path. The search/universal endpoint returns two messages at levels 3 and 6,
        /// and any other request gets "{}", so the service falls back to sampling.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(pedido.RequestUri!.AbsolutePath.Contains("/search/universal/")
                    ? """{"total_results":2,"messages":[{"message":{"_id":"g1","timestamp":"2026-12-14T03:00:00.000Z","level":3,"message":"NullReference"}},{"message":{"_id":"g2","timestamp":"2026-12-14T02:59:00.000Z","level":6,"message":"Login"}}]}"""
                    : "{}", Encoding.UTF8, "application/json")
            });
    }

    [Fact]
    public async Task Grafo_por_muestreo_cuenta_los_mensajes_por_nivel()
    {
        // A token is configured under Settings:Graylog:Token. The base address is never contacted,
        // because the handler answers every request.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Settings:Graylog:Token"] = "tok" }).Build();
        var servicio = new GraylogSearchService(new HttpClient(new Graylog()) { BaseAddress = new Uri("http://graylog.test/") }, config);

        var grafo = await servicio.ObtenerGrafoAsync(new CrmLogFiltroDTO());

        Assert.Equal("", grafo.Error);
        // Both sampled messages are analyzed. Level 3 counts as Error and level 6 as Info, so the
        // total is 1 + 1 = 2.
        Assert.Equal(2, grafo.Analizados);
        Assert.Equal((1, 1, 2), (grafo.Conteo.Error, grafo.Conteo.Info, grafo.Conteo.Total));
    }

    [Fact]
    public void Fenvilin_fila_corta_sin_proveedor_se_importa()
    {
        // The line has seven pipe-separated fields and no supplier; it must still parse into one
        // line with code A1 and an empty supplier.
        var lineas = global::SabioAPI.Services.VentasFenvilin.VentasFenvilinImportService.ParsearArchivo("20240305|Centro|A1|Yerba|21|2|100");

        Assert.Equal(("A1", ""), (Assert.Single(lineas).Codigo, lineas[0].Proveedor));
    }
}
