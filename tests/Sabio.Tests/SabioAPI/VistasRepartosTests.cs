/*
 * Integration tests that create a fresh PostgreSQL database per test, apply the schema plan and
 * the view library to it, seed rows with raw SQL and then call the real services against it.
 * BaseAsync must finish before any service is built, because the returned Fabrica only holds the
 * connection string of that database. Usuario supplies the HTTP user the services read, and each
 * test uses its own database name, so one test's drop and recreate never touches another's data.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.Estadisticas;
using QuataTia.DTOs.Repartos;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Las vistas de la biblioteca (migracion-postgres/) que leen los repartos, la herramienta de reparto, las
/// estadísticas de ventas, los combos de la facturación por quincena y el CRM comercial, sobre una base armada
/// por la herramienta de esquema y leídas por los servicios que las usan.
/// </summary>
[Collection("Pools de Npgsql")]
public class VistasRepartosTests
{
    /// <summary>
    /// Server part of the connection string with no database; BaseAsync appends
    /// ";Database=postgres" for administration and ";Database=" plus the test name for everything
    /// else.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// Ignores the alias and builds a new context on the single test database on every call, so
    /// each caller owns and disposes what it gets, as the tests do with await using.
    /// </summary>
    private sealed class Fabrica(string cadena) : ISabioDbContextFactory
    {
        /// <summary>
        /// Swaps EF Core's model customizer for SabioModelCustomizer, so the model comes from that
        /// customizer and not from the default one.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(cadena)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    /// <summary>
    /// Returns a new accessor each time, with claims Alias "test" and UserId "1". The non-null
    /// authentication type "test" makes the identity count as authenticated, and UserId 1 matches
    /// the usuarios row numero 1 that several seeds insert.
    /// </summary>
    private static IHttpContextAccessor Usuario() => new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("UserId", "1") }, "test")) }
    };

    /// <summary>
    /// Drops and recreates the named database, brings its schema and views up to date, runs the
    /// seed SQL and returns a factory bound to it.
    /// </summary>
    private static async Task<Fabrica> BaseAsync(string nombre, string semilla)
    {
        // Process-wide Npgsql switch for the legacy timestamp mapping, set before any connection
        // in this method is opened.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // WITH (FORCE) ends sessions still attached to the database, so a rerun after an
            // aborted run still starts empty; the name is interpolated as-is and must be a plain
            // identifier.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // template0 with UTF8 and the C collation gives every run the same byte-order text
            // comparison, whatever the server's default locale.
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre))
        {
            await cn.OpenAsync();
            // The plan is computed by comparing the empty database with EsquemaPostgres.Armar and
            // is then applied, so tables exist before the view library is loaded.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            // The library step returns a collection, and the test fails at once if it holds any
            // entry.
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
            // Seeds run after the views exist; those that set session_replication_role = replica
            // do so to keep triggers, including foreign-key checks, from firing on partial data.
            await new NpgsqlCommand(semilla, cn).ExecuteNonQueryAsync();
        }
        return new Fabrica(Servidor + ";Database=" + nombre);
    }

    [Fact]
    public async Task El_remito_con_sus_bultos_queda_pendiente_sale_en_el_reparto_y_lo_ve_la_herramienta_de_reparto()
    {
        // Pedido 1 (renglones 1 y 2) y su remito 2, cuyos renglones 3 y 4 apuntan por CTRCOM a los del pedido; un
        // bulto por renglón del remito.
        var fabrica = await BaseAsync("sabio_test_v25b_repartos", @"SET session_replication_role = replica;
            INSERT INTO cuentas (numint, tipo, numero, nombre, regiva, vended, permiso) VALUES (1, 1, 11, 'Cliente Uno', 1, 0, 0);
            INSERT INTO usuarios (numero, deposi) VALUES (1, 1);
            INSERT INTO transportes (cuenta, nombre) VALUES (3, 'Transportes Norte');
            INSERT INTO vehiculos (numero, descri) VALUES (1, 'Camión');
            INSERT INTO choferes (numero, nombre) VALUES (1, 'Juan Pérez');
            INSERT INTO estados_logrepartos (numero, nombre) VALUES (1, 'Armado');
            INSERT INTO articulos (codigo, descri, tipmov, peso, subrub) VALUES ('ART1', 'Yerba', 0, 1, 1), ('ART2', 'Azúcar', 0, 2, 1);
            INSERT INTO movnocontables (numint, compro, nrocom, fecha, ctacte, respon, deposi, estado) VALUES
                (1, 'PED', '000100000001X', CURRENT_DATE, 1, 1, 1, 1), (2, 'REM', '000100000001R', CURRENT_DATE, 1, 1, 1, 1);
            INSERT INTO detmovnoconart (numint, numero, cantid, codart, ctrcom, cencos) VALUES
                (1, 1, 4, 'ART1', 1, 1), (2, 1, 5, 'ART2', 2, 1), (3, 2, 4, 'ART1', 1, 1), (4, 2, 5, 'ART2', 2, 1);
            INSERT INTO bultos (numint, fecha, respon, peso) VALUES (1, CURRENT_DATE, 1, 0), (2, CURRENT_DATE, 1, 0);
            INSERT INTO detbultos (numbul, numdet, cantid) VALUES (1, 3, 4), (2, 4, 5);
            SET session_replication_role = origin;");
        var pendientes = new RemitosPendientesService(fabrica, Usuario());
        // The event log is a test double; nothing is passed for the last dependency.
        var repartos = new RepartosService(fabrica, Usuario(), ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), null!);
        var brarilin = new BrarilinService(Usuario(), fabrica);

        // Before the reparto exists, remito 2 is the only pending one.
        var remito = Assert.Single((await pendientes.ObtenerRemitosPendientesAsync(new FiltrosRemitosPendientesDTO { Pagina = 1, PageSize = 20 })).Remitos);
        // Only remito 2 is sent; once it is in a reparto it must leave the pending list.
        var creado = await repartos.CrearRepartoAsync(new CrearRepartoRequestDTO { Transporte = 3, Vehiculo = 1, Chofer = 1, IdRemitos = [2] });
        var reparto = await repartos.ObtenerRepartoAsync(creado.NumeroReparto!.Value);
        var salida = Assert.Single((await brarilin.GetSelectSql3()).selectsql3);

        // Weight traced from the seed: renglón 3 is 4 × ART1 (peso 1) = 4 and renglón 4 is 5 ×
        // ART2 (peso 2) = 10, so 14; one bulto per renglón gives 2, and CTRCOM links the remito to
        // pedido 1.
        Assert.Equal((2, 1, 2, 14m), (remito.Idremito, remito.Idpedido, remito.Bultos, remito.Peso));
        Assert.True(creado.Success);
        Assert.Equal([(2, 1, 2)], reparto.Remitos.Select(r => (r.Idremito, r.Idpedido, r.Bultos)));
        Assert.Empty((await pendientes.ObtenerRemitosPendientesAsync(new FiltrosRemitosPendientesDTO { Pagina = 1, PageSize = 20 })).Remitos);
        // numero 1 is the first reparto created; idcliente is 11, the cuenta's numero and not its
        // numint 1; bultos comes back as a long.
        Assert.Equal((1, 11, 2, 2L, "Juan Pérez"), (salida.numero, salida.idcliente, salida.comprobante, salida.bultos, salida.repartidor));
        Assert.Equal("Cliente Uno", (await brarilin.GetSelectSql(11)).selectsql.razonsocial);
    }

    [Fact]
    public async Task Las_estadisticas_del_cliente_cuentan_sus_pedidos_de_venta_sin_anulados_ni_compras_y_sus_facturas()
    {
        // Tres pedidos de venta del cliente 7 (uno anulado) y una orden de compra; una factura emitida y una anulada.
        var fabrica = await BaseAsync("sabio_test_v25b_estadisticas", @"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk) VALUES
                ('PED', 'Pedido', '+', 1, 0, 0, 0, 0, 0, 1, 0, 0, '-', 0), ('OCP', 'Orden de compra', '+', 1, 0, 0, 0, 0, 0, 2, 0, 0, '+', 0),
                ('FAA', 'Factura A', '+', 90, 1, 0, 0, 0, 0, 1, 0, 0, '-', 0);
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Cliente Siete', 1, 0, 0);
            INSERT INTO usuarios (numero, deposi) VALUES (1, 1);
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO estadosnocon (numero) VALUES (1);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit, fecanu) VALUES
                (1, 0, CURRENT_DATE, 'FAA', '1', 7, 0, 500, 0, 0, NULL), (2, 0, CURRENT_DATE, 'FAA', '2', 7, 0, 900, 0, 0, CURRENT_DATE);
            SET session_replication_role = origin;
            INSERT INTO movnocontables (numint, compro, fecha, ctacte, respon, deposi, estado, total, fecanu) VALUES
                (1, 'PED', CURRENT_DATE, 7, 1, 1, 1, 100, NULL), (2, 'PED', CURRENT_DATE, 7, 1, 1, 1, 50, NULL),
                (3, 'PED', CURRENT_DATE, 7, 1, 1, 1, 70, CURRENT_DATE), (4, 'OCP', CURRENT_DATE, 7, 1, 1, 1, 30, NULL);");
        // Uses a real in-memory cache, which is empty on first use, so both calls below read the
        // views.
        var servicio = new EstadisticasService(fabrica, new CacheService(new MemoryCache(new MemoryCacheOptions())), Usuario());

        // Every row in the seed is dated CURRENT_DATE, so the "Hoy" period holds all of them.
        var pedidos = (await servicio.ObtenerEstadisticasPedidosClienteAsync(7)).Data.Single(p => p.Periodo == "Hoy");
        var facturas = (await servicio.ObtenerEstadisticasPedidosClienteAsync(7, TipoFuenteVenta.Facturacion)).Data.Single(p => p.Periodo == "Hoy");

        // Pedidos 1 and 2 give 2 and 100 + 50 = 150. Pedido 3 has fecanu set, and row 4 is an OCP,
        // whose comprobante has tipcue 2 instead of 1, so neither is counted.
        Assert.Equal((2, 150m), (pedidos.CantidadPedidos, pedidos.MontoTotal));
        // Only factura 1 (500) counts; factura 2 for 900 has fecanu set.
        Assert.Equal((1, 500m), (facturas.CantidadPedidos, facturas.MontoTotal));
    }

    [Fact]
    public async Task El_combo_de_compras_de_la_quincena_trae_una_vez_cada_cuenta_con_ordenes_de_compra_vigentes()
    {
        // Cuenta 7 has two current OCC orders; cuenta 8 has only an annulled OCC and a PED.
        var fabrica = await BaseAsync("sabio_test_v25b_compras", @"SET session_replication_role = replica;
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Constructora Siete ', 1, 0, 0), (8, 1, 'Otra', 1, 0, 0);
            INSERT INTO movnocontables (numint, compro, fecha, ctacte, respon, deposi, estado, fecanu) VALUES
                (1, 'OCC', CURRENT_DATE, 7, 1, 1, 1, NULL), (2, 'OCC', CURRENT_DATE, 7, 1, 1, 1, NULL),
                (3, 'OCC', CURRENT_DATE, 8, 1, 1, 1, CURRENT_DATE), (4, 'PED', CURRENT_DATE, 8, 1, 1, 1, NULL);
            SET session_replication_role = origin;");
        // Only the user and factory are needed for the lookups; nothing is passed for the rest.
        var servicio = new FacturacionQuincenaService(Usuario(), fabrica, null!, null!, null!, null!, null!, null!, null!, null!, null!);

        var compras = (await servicio.ObtenerLookupsAsync()).compras;

        // Cuenta 7 appears once despite its two orders, its Id is the numint as text and the
        // trailing space of its name is gone.
        Assert.Equal([("7", "Constructora Siete")], compras.Select(c => (c.Id, c.Label)));
    }

    [Fact]
    public async Task Un_responsable_del_crm_se_encuentra_por_su_nombre_sin_acentos_en_los_usuarios_comerciales()
    {
        // No replica role here, so the seed runs with triggers active; row 5 has no clave.
        var fabrica = await BaseAsync("sabio_test_v25b_crmusuarios", @"
            INSERT INTO responsables_relaciones (numero, nombre, clave) VALUES (4, 'José Pérez', 'JOSE PEREZ');
            INSERT INTO responsables_relaciones (numero, nombre) VALUES (5, 'Ana');");
        await using var db = fabrica.CreateDbContext("test");

        // From the assertion below, this key turns " josé   pérez " into "JOSE PEREZ": trimmed,
        // single-spaced, upper-case and without accents.
        var clave = CrmComercialService.ClaveNombre(" josé   pérez ");
        var usuarios = await db.CrmUsuarios.AsNoTracking().OrderBy(u => u.Idsc002).ToListAsync();

        // Row 5 had no clave and still yields "ANA", so the view fills the key from the name.
        Assert.Equal([(4, "JOSE PEREZ"), (5, "ANA")], usuarios.Select(u => (u.Idsc002!.Value, u.Sc002u)));
        // The normalized key finds responsable 4 even though the input had extra spaces and lower
        // case.
        Assert.Equal(4, usuarios.First(u => u.Sc002u == clave).Idsc002);
    }

    [Fact]
    public async Task Un_usuario_que_pasa_a_responsable_reusa_el_responsable_de_su_nombre_y_no_el_de_su_numero()
    {
        // Usuario 1 shares its number with responsable 1 "Juan", but its name matches responsable
        // 2 "ANA GOMEZ".
        var fabrica = await BaseAsync("sabio_test_v25b_altaresponsable", @"
            INSERT INTO usuarios (numero, nombre, deposi) VALUES (1, 'Ana Gómez', 1);
            INSERT INTO responsables_relaciones (numero, nombre) VALUES (1, 'Juan'), (2, 'ANA GOMEZ');");
        await using var db = fabrica.CreateDbContext("test");

        // -1 refers to usuario 1 as not yet a responsable, the negative form the catalogo test
        // shows; the result 2 comes from the name key, not from number 1.
        Assert.Equal(2, await CrmComercialService.AltaResponsableAsync(db, "test", -1, default));
    }

    [Fact]
    public async Task El_catalogo_ofrece_al_usuario_que_aun_no_es_responsable_con_su_numero_en_negativo()
    {
        var fabrica = await BaseAsync("sabio_test_v25b_catalogoresp", @"
            INSERT INTO usuarios (numero, nombre, deposi) VALUES (1, 'Ana Gómez', 1);
            INSERT INTO responsables_relaciones (numero, nombre) VALUES (1, 'Juan');");
        await using var db = fabrica.CreateDbContext("test");

        // The catalog is built directly with a context from the same factory; nothing is passed
        // for the other dependencies.
        var catalogos = await new CrmComercialService(fabrica, null!, null!, null!, null!).ArmarCatalogosAsync(db, "test", default);

        // Usuario 1 "Ana Gómez" is not a responsable by name, so it is offered as -1 beside the
        // existing responsable 1.
        Assert.Equal([(-1, "Ana Gómez"), (1, "Juan")], catalogos.Responsables.Select(r => (r.Numero, r.Nombre)));
    }
}
