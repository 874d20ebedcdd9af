/*
 * Recreates a PostgreSQL database, builds its schema with PuestaAlDiaPostgres, seeds one open
 * week, one client account and one cut type with raw SQL, then drives FaenasGestionPedidosService
 * through saving a boca, reading the screen and saving an order. The service reaches the database
 * only through Fabrica, so the raw seed and the service share state solely through the database.
 * The steps depend on order: the boca is saved first, and only then is the screen read for the
 * single forma whose Id every order line and origin uses.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioAPI.Services;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.Faenas;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// La gestión de pedidos de faena (FaenasGestionPedidosService) sobre una base de PostgreSQL armada por la
/// herramienta de esquema, con las tablas FAE_* de FaePedidosContext de la biblioteca (migracion-postgres/):
/// la pantalla de pedidos lee el pedido que grabó el servicio.
/// </summary>
[Collection("Pools de Npgsql")]
public class FaenasPedidosPostgresTests
{
    /// <summary>
    /// Server part of the connection string without a database; callers append ";Database=..." to
    /// reach either the maintenance database postgres or the test database.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Nombre = "sabio_test_fae_pedidos";

    /// <summary>
    /// Ignores the alias, so every context the service asks for opens the same test database, with
    /// SabioModelCustomizer replacing the default IModelCustomizer.
    /// </summary>
    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) =>
            new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + Nombre)
                .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    [Fact]
    public async Task La_pantalla_de_pedidos_lee_el_pedido_que_se_grabo()
    {
        // The switch is process-wide and must be set before Npgsql first maps a DateTime, so it
        // comes before any connection opens.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // WITH (FORCE) ends other sessions on the database, so pooled connections left by an
            // earlier run cannot block the drop.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {Nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // template0 with C collation and ctype makes the encoding and sort order independent
            // of the server's defaults.
            await new NpgsqlCommand($"CREATE DATABASE {Nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + Nombre))
        {
            await cn.OpenAsync();
            // PlanAsync compares the live database with EsquemaPostgres.Armar() and AplicarAsync
            // runs that plan, so this call must come before the library step.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            // The library step must return an empty list. The seed that follows sets
            // session_replication_role to replica, which turns off triggers for this connection,
            // and with them the foreign-key checks, so its rows need no master rows.
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
            // La semana abierta del lunes 2 de marzo, un cliente (la boca) y un tipo de desposte para pedido.
            await new NpgsqlCommand(@"SET session_replication_role = replica;
                INSERT INTO fae_semanas (numero, anio, semana, fecdes, fechas, estado, feccar) VALUES (5, 2026, 10, '2026-03-02', '2026-03-08', 'A', '2026-03-01');
                INSERT INTO cuentas (numint, tipo, numero, nombre, cuit, domici, barrio, regiva, vended, permiso, telefo, mail)
                    VALUES (10, 1, 10, 'Carnicería Uno', '30711111118', 'Calle 1', 'Centro', 1, 0, 0, '1', 'uno@example.com');
                INSERT INTO fae_tipdesposte (numero, nombre, merma, usaped, famili, usamult, multval, multmin, partmed) VALUES (1, 'Media res', 2, 'S', 'M', 'N', 0, 0, 100);", cn).ExecuteNonQueryAsync();
        }
        // The claims give Alias EMPRESA, UserId 7 and EsRoot true. The config double is built with
        // no members set up.
        var servicio = new FaenasGestionPedidosService(new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA"), new Claim("UserId", "7"), new Claim("EsRoot", "true")], "test")) }
        }, new Fabrica(), ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()));

        // Boca for account 10, starting on day 1 and covering days 1 and 2.
        Assert.True((await servicio.GuardarBocaAsync(new PedidoBocaGuardarRequestDTO { Cuenta = 10, DiaInicial = 1, Dias = [1, 2] })).Success);
        // 4 March 2026 lies inside the seeded week of 2 to 8 March. Single fails unless the screen
        // offers exactly one forma.
        var forma = (await servicio.ObtenerPantallaAsync(new DateTime(2026, 3, 4), 10)).Formas.Single().Id;
        // Six halves split into two lines of 3, and one origin per line that ties delivery day 1
        // to slaughter day 1 and day 2 to day 2.
        var grabado = await servicio.GuardarPedidoAsync(new PedidoGuardarRequestDTO
        {
            Semana = new DateTime(2026, 3, 4), Cuenta = 10, MediasPedidas = 6,
            Lineas = [new() { DiaSemana = 1, Forma = forma, Cantidad = 3 }, new() { DiaSemana = 2, Forma = forma, Cantidad = 3 }],
            Origenes = [new() { DiaSemana = 1, Forma = forma, DiaFaena = 1 }, new() { DiaSemana = 2, Forma = forma, DiaFaena = 2 }],
        });
        // Read again with 6 March, a different date in the same week, so the saved order has to be
        // found by its week rather than by the exact date it was saved with.
        var pantalla = await servicio.ObtenerPantallaAsync(new DateTime(2026, 3, 6), 10);

        Assert.True(grabado.Success, grabado.Error?.Detail);
        // Semana comes back as the week's start date, 2 March, not as either of the dates that
        // were passed in.
        Assert.Equal(new DateTime(2026, 3, 2), pantalla.Pedido!.Semana);
        Assert.Equal([(1, 3), (2, 3)], pantalla.Pedido.Lineas.OrderBy(l => l.DiaSemana).Select(l => ((int)l.DiaSemana, l.Cantidad)));
        Assert.Equal(6, pantalla.MediasPedidas);
        // DiaFaena is a short?, hence the cast on the first expected element.
        Assert.Equal([(short?)1, 2], pantalla.Origenes.OrderBy(o => o.DiaSemana).Select(o => o.DiaFaena));
    }
}
