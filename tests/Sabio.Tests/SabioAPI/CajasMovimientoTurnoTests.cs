/*
 * Builds a fresh PostgreSQL database with the schema tool rather than the EF model script, and
 * seeds one open turn with raw SQL. It then drives CajasService to add a 500 income to that turn
 * and reads it back through the turn detail and the turn grid. Each context is built with
 * SabioModelCustomizer in place of the default model customizer, and the factory hands one to
 * every service call. The test belongs to the "Pools de Npgsql" collection, so xUnit runs it one
 * at a time with the other tests of that collection.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.Tesoreria;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// En una base armada por la herramienta de esquema: un ingreso de caja agregado a un turno abierto es un asiento
/// del turno (ASIXCAJA), que muestran su detalle y sus totales, y la grilla de turnos sigue listando sólo el turno.
/// </summary>
[Collection("Pools de Npgsql")]
public class CajasMovimientoTurnoTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Nombre = "sabio_test_caja_movimiento";

    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + Nombre)
        .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    [Fact]
    public async Task Un_movimiento_agregado_al_turno_abierto_se_ve_en_su_detalle_y_la_grilla_lista_solo_turnos()
    {
        // The switch has to be set before the first connection opens.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {Nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // PostgreSQL requires template0 when the encoding or locale differ from the
            // template's, which is why it is used for UTF8 with C collation and ctype.
            await new NpgsqlCommand($"CREATE DATABASE {Nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + Nombre))
        {
            await cn.OpenAsync();
            // PlanAsync builds a plan from the connection and the schema returned by
            // EsquemaPostgres.Armar(), and AplicarAsync runs it on the empty database.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            // session_replication_role = replica turns off triggers and foreign-key checks for
            // this session, so rows can be inserted without the rows they reference. The turn gets
            // its number from nextval('gen_nrocaj'), and the test then addresses it as turn 1.
            await new NpgsqlCommand(@"SET session_replication_role = replica;
                INSERT INTO monedas (numero, nombre) VALUES (1, 'Pesos');
                INSERT INTO usuarios (numero, nombre, deposi) VALUES (7, 'CAJERO', 1);
                INSERT INTO cajas (numero, nombre, unineg) VALUES (1, 'CENTRAL', 1);
                INSERT INTO plancuentas (cuenta, descri, habili, moneda) VALUES ('1101', 'CAJA PESOS', 1, 1), ('3101', 'CAPITAL', 1, 1);
                INSERT INTO ctacaja (caja, ctacaj) VALUES (1, '1101');
                INSERT INTO movcajas (nromov, nrocaj, usuari, fecape, horape, arqueo) VALUES (nextval('gen_nrocaj'), 1, 7, CURRENT_DATE, LOCALTIME, 0);", cn)
                .ExecuteNonQueryAsync();
        }
        // The configuration double grants every permission and supplies CENTROCOST with Numer1 1.
        // PkSequenceService is real here, unlike in CajasTests, because this test inserts an
        // entry.
        var servicio = new CajasService(
            new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "test"), new Claim("UserId", "7")], "test")) } },
            new Fabrica(),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
            {
                ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(true),
                ["TienePermisoCajaAsync"] = _ => Task.FromResult(true),
                ["TienePermisoAsync"] = _ => Task.FromResult(true),
                ["GetPermisosUsuarioAsync"] = _ => Task.FromResult(new Dictionary<string, bool>()),
                ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel> { ["CENTROCOST"] = new() { Numer1 = 1 } }),
            }),
            new PkSequenceService(),
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()),
            ContabilidadAsientosTests.Doble<IReportesSistemaService>.Con(new()),
            new CacheService(new MemoryCache(new MemoryCacheOptions())),
            ContabilidadAsientosTests.Doble<ICobrosPagosService>.Con(new()),
            ContabilidadAsientosTests.Doble<IReportesConDbContextService>.Con(new()),
            ContabilidadAsientosTests.Doble<IArchivoTemporalService>.Con(new()));

        // A 500 income into cash account 1101, posted against 3101, on the seeded turn 1.
        var alta = await servicio.AgregarMovimientoAsync(new CajasAgregarMovimientoRequestDTO
        {
            NroTurno = 1, Concepto = "Fondo inicial", CuentaCaja = "1101", CuentaImputa = "3101", Monto = 500m, Ingreso = true,
        });
        var detalle = await servicio.ConsultarDetalleAsync(new CajasDetalleFiltrosDTO { NroTurno = 1 });
        var grilla = await servicio.ConsultarAsync(new CajasTurnoFiltrosDTO { Todas = true });

        Assert.True(alta.Success, alta.Error?.Detail);
        var fila = Assert.Single(detalle.Filas);
        // The detail shows the new entry's concept with 500 in currency 1, and its totals match.
        Assert.Equal(("Fondo inicial", 500m), (fila.Concepto, fila.Mone1));
        Assert.Equal(500m, detalle.Totales.Mone1);
        // The grid still holds a single row for turn 1, so the added entry does not show up as
        // another turn.
        Assert.Equal(1, Assert.Single(grilla.Filas).NroMov);
    }
}
