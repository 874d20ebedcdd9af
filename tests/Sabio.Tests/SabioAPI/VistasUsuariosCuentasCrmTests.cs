/*
 * Creates a database for each test, applies the coded schema and the view library, runs the test's
 * seed SQL on that same connection and returns a Fabrica for it. The user-removal, account-form
 * and CRM services are built on that factory and on a session with Alias and UserId claims. Each
 * test then reads the tables or the returned lists to check what the library objects produced.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Los objetos de la biblioteca que leen la baja de usuarios (TIPOUSUARIOS, y PERUSUARIOS por NUMERO), las listas
/// del formulario de cuentas ("MA_GE_PLA", "MA_GE_MON", "Sistema_MA_GE_RUB") y el resumen de tickets del CRM
/// (ESTADOS, AGENTES, TELEFONOS), sobre una base de PostgreSQL armada por la herramienta de esquema.
/// </summary>
[Collection("Pools de Npgsql")]
public class VistasUsuariosCuentasCrmTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    private sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        /// <summary>
        /// Each call builds a new context on the named database, whatever alias is passed.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>()
            .UseNpgsql(Servidor + ";Database=" + nombre).ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    private static async Task<Fabrica> BaseAsync(string nombre, string datos)
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre))
        {
            await cn.OpenAsync();
            // The schema plan is applied before AplicarBibliotecaAsync, whose result has to be
            // empty.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
            // The seed runs on the connection that just built the schema. Its leading SET
            // session_replication_role = replica turns off triggers, foreign key checks included,
            // for this session only, so rows may refer to rows that were never inserted.
            await new NpgsqlCommand(datos, cn).ExecuteNonQueryAsync();
        }
        return new Fabrica(nombre);
    }

    /// <summary>
    /// The "test" authentication type makes this identity authenticated. UserId 1 and Alias demo
    /// are the claims the services can read.
    /// </summary>
    private static HttpContextAccessor Sesion() => new()
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"), new Claim("UserId", "1")], "test")) }
    };

    [Fact]
    public async Task La_baja_de_un_usuario_borra_sus_grupos_y_sus_permisos_y_deja_los_de_otro()
    {
        var fabrica = await BaseAsync("sabio_test_v26b_usuarios", @"SET session_replication_role = replica;
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO grupos (numero, nombre) VALUES (2, 'Ventas');
            INSERT INTO usuarios (numero, login, nombre, deposi) VALUES (4, 'ana', 'Ana', 1), (5, 'beto', 'Beto', 1);
            INSERT INTO usuxgru (usuari, grupo) VALUES (4, 2), (5, 2);
            INSERT INTO perusuarios (numero, casous, habili) VALUES (4, 'ABMUSUARIO', 1), (5, 'ABMUSUARIO', 1);");
        var servicio = new GestionUsuariosService(fabrica, ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()), null!,
            ContabilidadAsientosTests.Doble<IAppSettingsService>.Con(new()), null!, Sesion(), ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));

        // Users 4 and 5 share group 2 and the same ABMUSUARIO permission, so the checks below show
        // the removal touches only user 4's rows.
        var r = await servicio.EliminarUsuarioAsync("demo", 4);

        Assert.True(r.Success, r.Mensaje);
        await using var db = fabrica.CreateDbContext("demo");
        Assert.Equal([(short)5], await db.Usuarios.Select(u => u.Numero).ToListAsync());
        Assert.Equal([(short)5], await db.Usuxgru.Select(u => u.Usuari).ToListAsync());
        // The perusuarios seed fills the numero column, which the model reads as Usuari.
        Assert.Equal([(short)5], await db.Perusuarios.Select(p => p.Usuari).ToListAsync());
    }

    [Fact]
    public async Task La_baja_que_no_puede_borrar_al_usuario_le_deja_sus_permisos()
    {
        // The choxusuario row pointing at user 4 goes in under replica mode. When the service
        // later runs in a normal session, that row is what keeps user 4 from being deleted.
        var fabrica = await BaseAsync("sabio_test_v26b_usuarios_fk", @"SET session_replication_role = replica;
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO usuarios (numero, login, nombre, deposi) VALUES (4, 'ana', 'Ana', 1);
            INSERT INTO choxusuario (chofer, usuario) VALUES (1, 4);
            INSERT INTO perusuarios (numero, casous, habili) VALUES (4, 'ABMUSUARIO', 1);");
        var servicio = new GestionUsuariosService(fabrica, ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()), null!,
            ContabilidadAsientosTests.Doble<IAppSettingsService>.Con(new()), null!, Sesion(), ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));

        var r = await servicio.EliminarUsuarioAsync("demo", 4);

        Assert.False(r.Success);
        await using var db = fabrica.CreateDbContext("demo");
        // A failed removal must leave user 4's permission row in place, so the permission delete
        // does not stand without the user delete.
        Assert.Equal([(short)4], await db.Perusuarios.Select(p => p.Usuari).ToListAsync());
    }

    [Fact]
    public async Task Las_listas_del_formulario_de_cuentas_traen_el_plan_con_su_moneda_y_su_rubro()
    {
        var fabrica = await BaseAsync("sabio_test_v26b_cuentas", @"SET session_replication_role = replica;
            INSERT INTO monedas (numero, nombre) VALUES (1, 'Pesos');
            INSERT INTO tipoplancuenta (numero, nombre) VALUES (1, 'Activo');
            INSERT INTO plancuentas (cuenta, descri, habili, tipcue, moneda, cuecaj) VALUES ('1101', 'Caja', 1, 1, 1, 1), ('2101', 'Proveedores', 1, NULL, 1, 0);");
        // Lookups read through the factory with a fresh cache, so nothing cached by another test
        // is returned.
        var servicio = new CuentasService(Sesion(), fabrica, null!, new CacheService(new MemoryCache(new MemoryCacheOptions())), null!, null!, null!, null!, null!, null!);

        var plan = (await servicio.ObtenerLookupsABMAsync()).PlanCuentasIVAVentas;

        // Account 2101 has a NULL tipcue and cuecaj 0 and still appears in the list. Its rubro and
        // rubro name come back as empty strings, not null.
        Assert.Equal([("1101", "Caja", "1", "Pesos", "Activo"), ("2101", "Proveedores", "", "Pesos", "")],
            plan.Select(p => (p.Codigo, p.Nombre, p.Rubro, p.MonedaDescri, p.RubDescri)));
    }

    [Fact]
    public async Task El_resumen_de_tickets_cuenta_los_finalizados_con_movimientos()
    {
        // Tickets 1 and 3 are in estado 3, Finalizado. Ticket 1 has a movement and ticket 3 has
        // none, while ticket 2 is open with one movement.
        var fabrica = await BaseAsync("sabio_test_v26b_crm", @"SET session_replication_role = replica;
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Cliente Siete', 1, 0, 0);
            INSERT INTO crm_estados (numero, nombre, tiporelacion) VALUES (1, 'Nuevo', 1), (3, 'Finalizado', 1);
            INSERT INTO crm_relaciones (numero, titulo, tiporelacion, estado, cuenta, motivo, agente) VALUES
                (1, 'Cerrado', 1, 3, 7, 1, 1), (2, 'Abierto', 1, 1, 7, 1, 1), (3, 'Cerrado sin movimientos', 1, 3, 7, 1, 1);
            INSERT INTO crm_mov_relaciones (numero, relacion, fechahora, agente, origen) VALUES (1, 1, now(), 1, 4), (2, 2, now(), 1, 4);");
        var servicio = new CRMTicketsService(fabrica, Sesion(), null!, null!, null, null);

        var stats = await servicio.ObtenerEstadisticasAsync();

        // Only ticket 1 is both finished and has a movement, so the count is 1, not 2.
        Assert.Equal(1, stats.TicketsFinalizados);
    }
}
