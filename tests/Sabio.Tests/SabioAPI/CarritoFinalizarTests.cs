/*
 * Finalizes a B2B cart through CarritoService against a real local PostgreSQL database. ArmarAsync
 * drops and recreates the database, applies the schema tool's plan and library, then runs the
 * test's seed SQL. The services are then chained as the endpoint would use them:
 * SistemaConfigService and ComprobantesNoContablesService share one CacheService and one HTTP
 * context, and CarritoService is built over them. Collaborators outside the path are doubles or
 * null. After finalizing, a fresh context reads back the order and the cart table. The xUnit
 * collection keeps these tests from running in parallel with the other database tests in it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.TiendaActividad;
using Contexto = SabioDbContext.SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// El carrito B2B que se finaliza (CarritoService por la interfaz de comprobantes no contables, como /carrito/finalizar)
/// sobre una base de PostgreSQL armada por la herramienta de esquema: el pedido lleva su IVA y el carrito queda vacío.
/// </summary>
[Collection("Pools de Npgsql")]
public class CarritoFinalizarTests
{
    /// <summary>
    /// Server part of the connection string; callers append the database, either the maintenance
    /// database "postgres" or the test database.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    /// <summary>
    /// Fixed name, so each run drops and rebuilds the same database rather than accumulating new
    /// ones.
    /// </summary>
    private const string Base = "sabio_test_cart_finalizar";

    /// <summary>
    /// The alias is ignored and each call returns a new context on the test database.
    /// </summary>
    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Contexto();
    }

    /// <summary>
    /// Contexts are built with SabioModelCustomizer in place of EF Core's default model customizer.
    /// </summary>
    private static Contexto Contexto() =>
        new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + Base)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);

    private static async Task ArmarAsync(string sql)
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // WITH (FORCE) ends other sessions still connected, such as pooled connections from an
            // earlier run; without it the drop fails while any session remains.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {Base} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // template0 is used because a database with its own encoding and collation can't be
            // copied from template1 when they differ.
            await new NpgsqlCommand($"CREATE DATABASE {Base} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using var cn = new NpgsqlConnection(Servidor + ";Database=" + Base);
        await cn.OpenAsync();
        // PlanAsync compares the empty database with the schema from EsquemaPostgres.Armar() and
        // AplicarAsync runs that plan; the library is applied only afterwards.
        await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
        await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default);
        await new NpgsqlCommand(sql, cn).ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Finalizar_el_carrito_graba_el_pedido_con_su_iva_y_vacia_el_carrito()
    {
        // session_replication_role = replica keeps ordinary and foreign-key triggers from firing,
        // so the seed can leave out rows it doesn't need. The one cart row is 2 units of A1, with
        // A1 at 100 on list 1 and 21% IVA. PED is linked to talonario 1 with letter X, and
        // gen_tal1 is created for that talonario.
        await ArmarAsync(@"SET session_replication_role = replica;
            INSERT INTO monedas (numero, nombre, codigo, simbol, esdivisa) VALUES (1, 'Pesos', 'PES', '$', 0);
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO ubicaciones_art (numero, nombre, codigo, deposi) VALUES (1, 'General', 'GEN', 1);
            INSERT INTO centros_costo (numero, nombre, unineg, cuenta) VALUES (1, 'General', 1, 1);
            INSERT INTO estadosnocon (numero, nombre) VALUES (0, 'Pendiente'), (1, 'Validado');
            INSERT INTO listaprecios (numero, descri, factor) VALUES (1, 'Lista 1', 1);
            INSERT INTO forpagos (numero, nombre) VALUES (1, 'Contado'), (2, 'Cuenta corriente');
            INSERT INTO vendedores (numero, nombre, permiso) VALUES (1, 'Vendedor Uno', 0);
            INSERT INTO usuarios (numero, login, nombre, esroot, deposi, habili) VALUES (2, 'perfilweb', 'Perfil clientes web', 0, 1, 0);
            INSERT INTO cuentas (numint, tipo, numero, nombre, cuit, regiva, vended, permiso, habili, activo) VALUES (1, 1, 100, 'Cliente Uno', '20123456786', 1, 1, 2, 0, CURRENT_DATE);
            INSERT INTO comprobantes (codigo, descri, tipo, afesal, signo, afestk, sigstk, etique, titulo, libiva, deducc, tipcue, detall, aplica, forpag, tipnum, tabla, cprstk, sigcpr, presup)
                VALUES ('PED', 'Pedido', 6, 0, '+', 0, '+', 'PED', 'PEDIDO', 3, 0, 1, 1, 1, 1, 2, 'MOVNOCONTABLES', 1, '+', 1);
            INSERT INTO talonarios (numero, nombre, boca, unineg, estilo, tipimp, nrorep, copias, diacai, concae, escaea, eslocal, eliimp, imprim, nopcop, pregun, pregu_rep, vispre)
                VALUES (1, 'Tal PED', 1, 1, 1, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0);
            INSERT INTO comproxtal (compro, talona, letra) VALUES ('PED', 1, 'X');
            CREATE SEQUENCE gen_tal1;
            INSERT INTO articulos (codigo, descri, subrub, tippro, modelo, perfil, unidad, tipmov, moneda, presen, iva, cosrep, prelis, ubicac, artenproces)
                VALUES ('A1', 'Tornillo', 1, 1, 1, 1, 1, 1, 1, 1, 21, 60, 100, 1, 0);
            INSERT INTO precios_x_listapre (lista, codart, precio, fecvig) VALUES (1, 'A1', 100, '2026-01-01');
            INSERT INTO carrito (cliente, idsession, codart, cantid, fecha, hora) VALUES (1, '', 'A1', 2, CURRENT_DATE, LOCALTIME);");
        // Claims give alias "emp", user 1 and user type 1.
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "emp"), new Claim("UserId", "1"), new Claim("TipoUsuario", "1")], "test")) }
        };
        var cache = new CacheService(new MemoryCache(new MemoryCacheOptions()));
        var sistema = new SistemaConfigService(http, new Fabrica(), cache, new PkSequenceService(), new ConfigurationBuilder().Build());
        // Only the credit-limit and obra controls have configured results, both all-null records;
        // the other doubles are built with no configured methods.
        var noContables = new ComprobantesNoContablesService(http, new Fabrica(), sistema, new PreciosService(), Doble<IStockService>.Con(new()),
            Doble<IStockReglasService>.Con(new()), cache, Doble<ICuentasCorrientesService>.Con(new()), Doble<ITesoreriaService>.Con(new()),
            new PkSequenceService(), Doble<IStockDisponibleSnapshotService>.Con(new()),
            Doble<IAvisosPreviosGrabacionService>.Con(new() { ["ControlarLimiteCreditoAsync"] = _ => Task.FromResult(new ResultadoLimiteCredito(null, null, null)) }),
            Doble<IObrasNoConService>.Con(new() { ["ControlarAlGrabarAsync"] = _ => Task.FromResult(new ResultadoControlObra(null, null)) }), null!, Doble<IUseCaseEventLogService>.Con(new()));
        var carrito = new CarritoService(http, new Fabrica(), noContables, sistema, null!, Doble<ITiendaActividadRegistro>.Con(new()),
            Doble<IVisibilidadStockService>.Con(new()), Doble<IStockService>.Con(new()), Doble<IStockReglasService>.Con(new()), cache);

        var r = await carrito.FinalizarPedidoDelCarritoConDetalle("PED", 1);

        Assert.True(r.Success, r.Error?.ErrorTitle);
        await using var db = Contexto();
        // Exactly one non-accounting movement must exist, the order just written.
        var pedido = Assert.Single(db.Movnocontables.AsNoTracking());
        // 2 units × 100 = 200 net; 21% of 200 = 42 IVA; total 242. Nulls become 0 so a missing
        // value fails the comparison instead of throwing.
        Assert.Equal((200m, 42m, 21m, 242m), (pedido.Neto1 ?? 0, pedido.Iva1 ?? 0, pedido.Alicu1 ?? 0, pedido.Total ?? 0));
        // Finalizing must also delete the cart rows.
        Assert.Empty(db.Carrito);
    }
}
