/*
 * Checks how three services pick keys and write order when saving on a PostgreSQL database built
 * by the schema tool. The Base fixture builds that database once for the whole class. Each test
 * gets contexts through a factory that ignores the alias, with an HTTP context carrying alias
 * "k27" and user 1. The tests cover a print style numbered from the gen_esi sequence, an export
 * header saved with its inputs, files and outputs, and the origin recorded on a version.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.EstilosImpresion;
using QuataTia.DTOs.Exportaciones;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.Versiones;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Saves on a PostgreSQL company built by the schema tool (its sequences, foreign keys and checks): a key
/// taken from the model's generator, a header written before its lines, and the origin of a version.
/// </summary>
[Collection("Pools de Npgsql")]
public class ClavesGrabacionTests : IClassFixture<ClavesGrabacionTests.Base>
{
    /// <summary>
    /// xUnit builds this fixture once per test class. Its constructor is synchronous, so it blocks
    /// on the async schema calls with GetAwaiter().GetResult().
    /// </summary>
    public sealed class Base
    {
        public const string Cadena = "Host=127.0.0.1;Username=postgres;Password=postgres;Database=sabio_test_k27_claves";

        public Base()
        {
            // This AppContext switch is process-wide and is set before any Npgsql connection is
            // opened, so it also holds for every other test in the same process.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres;Database=postgres"))
            {
                con.Open();
                // FORCE ends leftover sessions so the drop can't fail on an open connection.
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_k27_claves WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_k27_claves TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQuery();
            }
            using var cn = new NpgsqlConnection(Cadena);
            cn.Open();
            PuestaAlDiaPostgres.AplicarAsync(cn, PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default).GetAwaiter().GetResult(), default).GetAwaiter().GetResult();
            // With replication-role replica the triggers stay off for this seed. It inserts user
            // 1, the UserId in the test claims, and sets gen_esi to 40, so its next value is 41.
            new NpgsqlCommand("SET session_replication_role = replica; INSERT INTO usuarios (numero, login, nombre, url, esroot, deposi, activo, email, habili) VALUES (1, 'admin', 'Administrador', '', 1, 1, CURRENT_DATE, 'admin@example.com', 0); SELECT setval('gen_esi', 40);", cn).ExecuteNonQuery();
        }
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Base.Cadena)
        .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);

    private static HttpContextAccessor Http() => new()
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "k27"), new Claim("UserId", "1")], "test")) }
    };

    [Fact]
    public async Task Un_estilo_nuevo_toma_su_numero_de_GEN_ESI()
    {
        var http = Http();
        // Only the factory, HTTP context, sequence service and event log are real; the remaining
        // dependency is null.
        var svc = new EstilosImpresionService(new Fabrica(), http, new PkSequenceService(), null!, new UseCaseEventLogService(http, new PkSequenceService()));

        var r = await svc.GrabarAsync(new EstiloImpresionGrabarRequestDTO { Estilo = new() { Nombre = "Factura A4", Tipimp = 3, Tiphoj = 1 } });

        Assert.True(r.Success, r.Error?.Detail);
        // setval left gen_esi at 40 as already used, so the new style's number must be 41.
        Assert.Equal(41, r.Numero);
        await using var db = Nuevo();
        Assert.Equal("Factura A4", (await db.Estiloimpresion.SingleAsync(e => e.Numero == 41)).Nombre);
    }

    [Fact]
    public async Task Un_informe_nuevo_graba_la_cabecera_antes_que_sus_entradas_y_archivos()
    {
        var svc = new ExportacionesAdminService(Http(), new Fabrica(), null!, null!, null!, null!, null!,
            new CacheService(new MemoryCache(new MemoryCacheOptions())), null!, null!, null!);

        // The returned number is the header's key, and it is the only way the checks below find
        // the child rows.
        var numero = await svc.CrearEsquemaAsync(new ExportacionDetalleDTO
        {
            Nombre = "Ventas",
            Entradas = [new() { Nombre = "Desde", Key = "DESDE" }],
            Archivos = [new() { Nombre = "ventas", Archiv = "ventas.csv", Salidas = [new() { Campo = "TOTAL", Nombre = "Total" }] }]
        });

        await using var db = Nuevo();
        // The input is found by the header number and the output by the file's own number, so both
        // keys must have existed when the children were written.
        Assert.Equal("DESDE", (await db.Entradaexportaciones.SingleAsync(e => e.Numexp == numero)).Key);
        var archivo = await db.Detexportaciones.SingleAsync(d => d.Numexp == numero);
        Assert.Equal("TOTAL", (await db.Salidaexportaciones.SingleAsync(s => s.Numdet == archivo.Numero)).Campo);
    }

    [Fact]
    public async Task La_version_sin_origen_toma_el_del_ambito_abierto_o_el_de_la_pantalla()
    {
        var svc = new VersionesService(new Fabrica(), Http(), new PkSequenceService(), null!, null!);
        await using var db = Nuevo();
        // Builds a version in progress with one change of PRECIO from 10 to 12 on the ARTICULOS
        // row with the given key; no origin is set on it.
        VersionEnCurso Cambio(string clave)
        {
            var v = new VersionEnCurso { Tipo = "PRECIOS", Usuario = 1 };
            v.Cambio("ARTICULOS", clave, "PRECIO", 10m, 12m);
            return v;
        }

        // Saved with no origin scope open, so the origin is expected to be Pantalla.
        var pantalla = await svc.GrabarAsync("k27", db, Cambio("A1"));
        int? mcp;
        // The Mcp scope is disposed right after the save, so only the save inside the using sees
        // it.
        using (new OrigenDeLaAccion(OrigenDeLaAccion.Mcp).Abrir())
            mcp = await svc.GrabarAsync("k27", db, Cambio("A2"));

        Assert.Equal(OrigenDeLaAccion.Pantalla, (await db.Versiones.AsNoTracking().SingleAsync(v => v.Numero == pantalla)).Origen);
        Assert.Equal(OrigenDeLaAccion.Mcp, (await db.Versiones.AsNoTracking().SingleAsync(v => v.Numero == mcp)).Origen);
    }
}
