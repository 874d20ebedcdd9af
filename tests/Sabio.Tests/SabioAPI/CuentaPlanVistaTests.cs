/*
 * Checks that the account search and the balance read account names from what PlanCuentasService
 * saved. The test rebuilds a dedicated PostgreSQL database from EsquemaPostgres and applies the
 * library step. It then seeds reference rows, saves four accounts through the service, and inserts
 * one balanced journal entry. Finally it queries ContabilidadConsultasService. The Fabrica ignores
 * the alias, so the plan service, the raw insert and the queries all work on the same database.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// CUENTA_PLAN (migracion-postgres/CUENTA_PLAN.sql), que leen el buscador de cuentas y el balance, muestra lo que graba
/// el plan de cuentas (PlanCuentasService en PLANCUENTAS), sobre una base armada por la herramienta de esquema.
/// </summary>
[Collection("Pools de Npgsql")]
public class CuentaPlanVistaTests
{
    /// <summary>
    /// Credentials for a local PostgreSQL server. The database name is appended per connection.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Nombre = "sabio_test_plan_cuenta_plan";

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Every context targets the test database and replaces the model customizer with
        /// SabioModelCustomizer.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + Nombre)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    [Fact]
    public async Task El_buscador_y_el_balance_muestran_los_nombres_grabados_en_el_plan()
    {
        // This switch is process-wide and is set before any Npgsql connection opens.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // WITH (FORCE) ends any open sessions, so a database left by an earlier run can always
            // be dropped.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {Nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // template0 allows the encoding and collation to be chosen. 'C' makes text comparisons
            // byte-wise, whatever the server locale.
            await new NpgsqlCommand($"CREATE DATABASE {Nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + Nombre))
        {
            await cn.OpenAsync();
            // PlanAsync compares the empty database with the schema from EsquemaPostgres.Armar,
            // and AplicarAsync runs the resulting plan.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            // The assertion requires the library step to return an empty collection.
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
            await new NpgsqlCommand(@"SET session_replication_role = replica;
                INSERT INTO monedas (numero, nombre) VALUES (1, 'Pesos'); INSERT INTO tipoplancuenta (numero, nombre) VALUES (1, 'Activo');
                INSERT INTO unidadnegocio (numero, nombre, empres, ctacos) VALUES (1, 'Central', 1, '110101001001');", cn).ExecuteNonQueryAsync();
        }
        var usuario = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("UserId", "1") }, "test")) }
        };
        var config = Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(true) });
        var plan = new PlanCuentasService(new Fabrica(), usuario, config, Doble<IUseCaseEventLogService>.Con(new()));
        // The accounts are the title 110101000000, two imputable accounts, and 120101001002, saved
        // with Habili false.
        foreach (var (cuenta, nombre, habili) in new[] { ("110101000000", "Caja y Bancos", true), ("110101001001", "Caja Mostrador", true), ("120101001001", "Rodados", true), ("120101001002", "Inhabilitada", false) })
            Assert.True((await plan.GrabarAsync(new PlanCuentaGrabarRequestDTO { Cuenta = cuenta, Descri = nombre, Habili = habili, Tipcue = 1, Moneda = 1, Unineg = 1 })).Success);
        // The entry debits 500 to Rodados and credits 500 to Caja Mostrador, both dated within the
        // range queried below.
        await using (var db = new Fabrica().CreateDbContext("test"))
            db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
                INSERT INTO asientos (numero, asinum, asidep, fecha, concep, tipo, respon, presup, oculta) VALUES (1, 1, 1, '2026-03-10', 'Compra', 2, 1, 0, 0);
                INSERT INTO detasientos (numero, reglon, cuenta, tipo, monto, cencos, acuenta) VALUES (1, 1, '120101001001', 'D', 500, 1, 0), (1, 2, '110101001001', 'H', 500, 1, 0);");
        var consultas = new ContabilidadConsultasService(new Fabrica(), usuario, config, Doble<IPkSequenceService>.Con(new()), Doble<IUseCaseEventLogService>.Con(new()));

        // An empty search with true returns only the two imputable, enabled accounts. Neither the
        // title nor the disabled account appears.
        Assert.Equal([("110101001001", "Caja Mostrador", true), ("120101001001", "Rodados", true)],
            (await consultas.BuscarCuentasAsync("", true)).Select(c => (c.Cuenta, c.Nombre, c.Imputable)));
        // Searching "Caja" with false returns the title, marked Titulo true, and its imputable
        // child, marked false.
        Assert.Equal([("110101000000", true), ("110101001001", false)],
            (await consultas.BuscarCuentasAsync("Caja", false)).Select(c => (c.Cuenta, c.Titulo)));
        var balance = await consultas.ConsultarBalanceAsync(new BalanceFiltrosDTO { FechaDesde = new DateTime(2026, 1, 1), FechaHasta = new DateTime(2026, 12, 31), Reporte = true });
        // Only the two accounts with movements appear, each with the name saved through the plan
        // service.
        Assert.Equal([("110101001001", "Caja Mostrador"), ("120101001001", "Rodados")],
            balance.Registros.Select(r => (r.CuentaCuenta, r.CuentaNombre)).OrderBy(r => r.CuentaCuenta));
        var excluyendo = await consultas.ConsultarBalanceAsync(new BalanceFiltrosDTO { FechaDesde = new DateTime(2026, 1, 1), FechaHasta = new DateTime(2026, 12, 31), ExcluirSucursales = [9] });
        // With business unit 9 excluded, both accounts still appear in the balance.
        Assert.Equal(["110101001001", "120101001001"], excluyendo.Registros.Select(r => r.CuentaCuenta).Order());
    }
}
