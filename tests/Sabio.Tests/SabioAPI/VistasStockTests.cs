/*
 * Integration tests for the stock trigger and for the views that feed stock, articles, discounts
 * and non-accounting vouchers, each run on a freshly built PostgreSQL database. BaseConVistasAsync
 * recreates the database, applies the schema and the view library, runs the seed through an EF
 * context and returns that context, which the caller then owns and disposes. Some tests query the
 * returned context directly; others give services a factory that opens new contexts on the same
 * database. The shared Comprobantes seed sets the stock sign and the committed-stock sign for each
 * voucher code, and the views and trigger read those signs.
 */
using System.Security.Claims;
using Comunes.Models.Cuentas;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Las vistas y el trigger de stock de la biblioteca (migracion-postgres/) que leen el stock, los artículos, los
/// descuentos y los comprobantes no contables, sobre una base de PostgreSQL armada por la herramienta de esquema:
/// cada renglón se une a su cabecera por su clave foránea (NUMERO, NROINT), no por su propio número.
/// </summary>
[Collection("Pools de Npgsql")]
public class VistasStockTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// Every context the factory creates, whatever its alias, opens the named database with the
    /// Sabio model customizer.
    /// </summary>
    private sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Contexto(nombre);
    }

    private static Contexto Contexto(string nombre) =>
        new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + nombre)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);

    /// <summary>
    /// The caller owns the returned context and has to dispose it. The seed runs on that context's
    /// own connection, so a replica role left on by the seed can still be in force for that
    /// context's later queries.
    /// </summary>
    private static async Task<Contexto> BaseConVistasAsync(string nombre, string sql)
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
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            // The library step must return an empty collection, so a view or trigger that fails to
            // build stops the test before the seed is loaded.
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
        }
        var db = Contexto(nombre);
        db.Database.ExecuteSqlRaw(sql);
        return db;
    }

    /// <summary>
    /// The identity is built without an authentication type, so the user carries the Alias claim
    /// but is not authenticated.
    /// </summary>
    private static HttpContextAccessor Usuario() => new()
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "EMP") })) }
    };

    /// <summary>
    /// For each code, sigstk and afestk set how it moves physical stock, while cprstk and sigcpr
    /// mark PED as committed outgoing stock ('-') and OCP as stock still to arrive ('+').
    /// </summary>
    private const string Comprobantes = @"INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk, cprstk, sigcpr) VALUES
        ('AJP', 'Ajuste +', '+', 0, 0, 0, 0, 0, 0, 0, 0, 0, '+', 1, 0, ' '), ('AJN', 'Ajuste -', '+', 0, 0, 0, 0, 0, 0, 0, 0, 0, '-', 1, 0, ' '),
        ('REM', 'Remito', '+', 6, 0, 0, 0, 0, 0, 0, 0, 0, '-', 1, 0, ' '), ('PED', 'Pedido', '+', 6, 0, 0, 0, 0, 0, 0, 0, 0, ' ', 0, 1, '-'),
        ('OCP', 'Orden de compra', '+', 6, 0, 0, 0, 0, 0, 0, 0, 0, ' ', 0, 1, '+');";

    /// <summary>
    /// Headers and masters go in under replica, while the detail rows go in under origin so the
    /// stock trigger fires. That gives +24 from AJP, −4 from AJN and −1 from the remito, for 19 in
    /// total.
    /// </summary>
    [Fact]
    public async Task Dos_ajustes_y_un_remito_mueven_STOCK_y_el_stock_por_deposito()
    {
        // Las cabeceras y maestros sin sus foráneas; los renglones con el trigger de stock en marcha.
        await using var db = await BaseConVistasAsync("sabio_test_v25a_stock", @"SET session_replication_role = replica;
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO ubicaciones_art (numero, nombre, deposi) VALUES (1, 'General', 1);
            INSERT INTO centros_costo (numero, nombre, cuenta) VALUES (1, 'General', '1');
            INSERT INTO listaprecios (numero, descri, catego, factor) VALUES (1, 'Lista', 1, 1);
            INSERT INTO articulos (codigo, descri, subrub, tipmov, iva) VALUES ('A1', 'Tornillo', 1, 0, 21);
            " + Comprobantes + @"
            INSERT INTO movnocontables (numint, compro, fecha, ctacte, respon, deposi) VALUES (70, 'REM', '2026-01-07', 7, 0, 1);
            SET session_replication_role = origin;
            INSERT INTO mov_articulos (nroint, compro, fecha, deposi, usuario) VALUES (71, 'AJP', '2026-01-05', 1, 0), (72, 'AJN', '2026-01-06', 1, 0);
            INSERT INTO det_mov_articulos (numero, nroint, articu, cantid) VALUES (80, 71, 'A1', 24), (81, 72, 'A1', 4);
            INSERT INTO detmovnoconart (numint, numero, codart, cantid, ctrcom, cencos) VALUES (90, 70, 'A1', 1, 90, 1);");

        var stock = await new ArticulosService(null!, null!, null!, null!, null!, null!, null!, null!).ObtenerStockPorDepositoAsync("A1", db);

        Assert.Equal([(1, "Central", 19m)], stock.Select(s => (s.Numdep, s.NombreDeposito, s.Cantidad)));
        Assert.Equal(19m, (await db.Stock.AsNoTracking().SingleAsync()).CANT);
        // Deleting the −4 adjustment row must reverse it through the trigger: 19 + 4 = 23.
        db.Database.ExecuteSqlRaw("DELETE FROM det_mov_articulos WHERE numero = 81");
        Assert.Equal(23m, (await db.Stock.AsNoTracking().SingleAsync()).CANT);
    }

    /// <summary>
    /// Pedido 1 (5 units) is current; pedido 2 (3 units) is annulled by fecanu and left out; the
    /// OCP's 8 units count as stock to arrive, never as committed stock.
    /// </summary>
    [Fact]
    public async Task El_stock_comprometido_suma_los_pedidos_vigentes_y_el_a_ingresar_las_ordenes_de_compra()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v25a_stkegr", @"SET session_replication_role = replica;
            " + Comprobantes + @"
            INSERT INTO movnocontables (numint, compro, fecha, ctacte, respon, deposi, fecanu) VALUES
                (1, 'PED', '2026-01-05', 7, 0, 1, NULL), (2, 'PED', '2026-01-05', 7, 0, 1, '2026-01-06'), (3, 'OCP', '2026-01-05', 8, 0, 1, NULL);
            INSERT INTO detmovnoconart (numint, numero, codart, cantid, ctrcom, cencos) VALUES (10, 1, 'A1', 5, 0, 0), (11, 2, 'A1', 3, 0, 0), (12, 3, 'A1', 8, 0, 0);");
        var reglas = new StockReglasService();

        var egresar = await reglas.QueryStockComprometidoPorArticulo(db, 1, ["A1"]).ToListAsync();
        var ingresar = await reglas.QueryStockAIngresarPorArticulo(db, 1, ["A1"]).ToListAsync();

        Assert.Equal([("A1", 5m)], egresar.Select(s => (s.Codart, s.Cantidad)));
        Assert.Equal([("A1", 8m)], ingresar.Select(s => (s.Codart, s.Cantidad)));
    }

    /// <summary>
    /// The listed price is read per list and the cost from cosrep, so both lists show a cost of
    /// 100. The search for Torn reports rubro 2 through subrubro 4 and the location name through
    /// ubicación 3.
    /// </summary>
    [Fact]
    public async Task La_ficha_del_abm_muestra_las_listas_y_el_costo_de_proveedor_grabados_y_la_busqueda_la_encuentra()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v25a_artipr", @"SET session_replication_role = replica;
            INSERT INTO ubicaciones_art (numero, nombre, deposi) VALUES (3, 'Estante 3', 1);
            INSERT INTO articulos (codigo, descri, subrub, tippro, modelo, perfil, unidad, tipmov, moneda, presen, iva, cosrep, ubicac, artenproces)
                VALUES ('A1', 'Tornillo', 4, 1, 5, 1, 1, 1, 1, 1, 21, 100, 3, 0);
            INSERT INTO modelo (numero, nombre, marca) VALUES (5, 'Modelo Cinco', 1);
            INSERT INTO monedas (numero) VALUES (1);
            INSERT INTO subrubros_art (numero, nombre, rubro) VALUES (4, 'Bulonería', 2);
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 2, 'Proveedor Siete', 1, 0, 0);
            INSERT INTO articulos_x_proveedor (articu, provee, proces, precio) VALUES ('A1', 7, 1, 90);
            INSERT INTO precios_x_listapre (lista, codart, precio, fecvig) VALUES (2, 'A1', 160, '2026-12-01'), (1, 'A1', 181.5, '2026-12-01');");
        // The two entries answer permission checks with true and parameter lookups with an empty
        // dictionary, so the form loads without any configuration rows.
        var sistema = ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            ["TienePermisoAsync"] = _ => Task.FromResult(true),
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, global::SabioDbContext.ParametrosModel>())
        });
        var servicio = new ArticulosAbmService(new Fabrica("sabio_test_v25a_artipr"), Usuario(), sistema,
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), ContabilidadAsientosTests.Doble<ICacheService>.Con(new()),
            ContabilidadAsientosTests.Doble<IArticulosService>.Con(new()), null!);

        var respuesta = await servicio.ObtenerFichaAsync("A1");
        Assert.True(respuesta.Success, respuesta.Error?.Detail);
        var ficha = respuesta.Ficha;
        var busqueda = await servicio.BuscarArticulosAsync("Torn");

        var proveedor = Assert.Single(ficha.Proveedores);
        Assert.Equal((7, "Proveedor Siete", 90m), (proveedor.Codigo, proveedor.Nombre, proveedor.Precio ?? 0));
        Assert.Equal([(1, 181.5m, 100m), (2, 160m, 100m)], ficha.Listas.Select(l => (l.Codigo, l.Prelis, l.Cosrep)));
        var fila = Assert.Single(busqueda);
        Assert.Equal(("A1", "Tornillo", "Estante 3", (short)2), (fila.Codigo, fila.Desc, fila.Lugar, fila.Rubro));

        // La ficha grabada tal cual vuelve conserva el costo del proveedor y los precios por lista.
        var guardado = await servicio.GuardarAsync(new global::QuataTia.DTOs.Articulos.ArticuloABMGuardarRequestDTO { Operacion = "M", Ficha = ficha });
        Assert.True(guardado.Success, guardado.Error?.Detail ?? guardado.Mensaje);
        // A fresh context is used so the values come from the database and not from entities the
        // service may still be tracking.
        await using var despues = Contexto("sabio_test_v25a_artipr");
        Assert.Equal([(7, (short)1, 90m)], despues.Articulos_X_Proveedor.Select(p => new { p.Provee, p.Proces, p.Precio }).AsEnumerable().Select(p => (p.Provee, p.Proces, p.Precio ?? 0)));
        Assert.Equal([((short)1, 181.5m, new DateTime(2026, 12, 1)), ((short)2, 160m, new DateTime(2026, 12, 1))],
            despues.Precios_X_Listapre.OrderBy(p => p.Lista).Select(p => new { p.Lista, p.Precio, p.Fecvig }).AsEnumerable().Select(p => (p.Lista, p.Precio ?? 0, p.Fecvig)));
    }

    /// <summary>
    /// Rows 1 (general, client -1) and 2 (client 7) apply. Row 3 is for client 7 but uses type 2,
    /// which is deactivated, and row 4 belongs to client 8.
    /// </summary>
    [Fact]
    public async Task Los_descuentos_de_venta_son_los_generales_y_los_del_cliente_de_tipos_activos()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v25a_descuentos", @"SET session_replication_role = replica;
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso, catego) VALUES (7, 1, 'Cliente Siete', 1, 0, 0, 1);
            INSERT INTO tipos_descuentos (numero, nombre, desact) VALUES (1, 'Promoción', 0), (2, 'Vieja', 1);
            INSERT INTO descuentos_x_vta (numint, rubro, subrub, marca, client, strdes, priori, codart, tipo, acumul) VALUES
                (1, -1, -1, -1, -1, '10', 1, 'A1', 1, 1), (2, -1, -1, -1, 7, '5', 2, 'A1', 1, 1), (3, -1, -1, -1, 7, '50', 3, 'A1', 2, 1),
                (4, -1, -1, -1, 8, '20', 4, 'A1', 1, 1);");

        var dto = await new PreciosService().CalcularDescuentosArticulosAsync(db, [("A1", 1, 1, 1, 0, 1m)], 7);

        // The ids are sorted before comparing, so the order in which the discounts are returned
        // does not matter.
        Assert.Equal([1, 2], dto["A1"].DescuentosIds.Order());
    }

    [Fact]
    public async Task La_consulta_de_comprobantes_no_contables_trae_cuenta_estado_y_deposito()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v25a_movnocon", @"SET session_replication_role = replica;
            " + Comprobantes + @"
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Cliente Siete', 1, 0, 0);
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO estadosnocon (numero, nombre) VALUES (1, 'Pendiente');
            INSERT INTO movnocontables (numint, compro, nrocom, fecha, ctacte, respon, deposi, estado, total) VALUES
                (1, 'PED', '0001-00000001', CURRENT_DATE, 7, 0, 1, 1, 968), (2, 'REM', '0001-00000001', CURRENT_DATE, 7, 0, 1, 1, 10);");
        var servicio = new ComprobantesService(Usuario(), new Fabrica("sabio_test_v25a_movnocon"), null!);

        // Passing PED as the voucher code leaves the REM that has the same number out of the
        // result.
        var pedidos = await servicio.ConsultaComprobantesWebAsync(new ComprobantesFilter { Cliente = 7 }, "PED");

        var pedido = Assert.Single(pedidos);
        // Asient carries the header's internal number as text, and the sign comes from the
        // comprobantes row for PED.
        Assert.Equal(("1", "Cliente Siete", "Pendiente", "Central", "+", 968m), (pedido.Asient, pedido.Nombre, pedido.NomEst, pedido.NomDep, pedido.Signo, pedido.Monto));
    }

    /// <summary>
    /// Renglón 2 has numero 1, so it belongs to pedido 1 (client 7); matching on its own number
    /// would have paired it with pedido 2 (client 8). Net is quantity times unit price: A1 is 3 ×
    /// 100 = 300 for client 7 and 1 × 100 = 100 for client 8, and A2 is 2 × 250 = 500 for client 7.
    /// </summary>
    [Fact]
    public async Task Las_estadisticas_toman_cada_renglon_de_su_pedido()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v25a_estadismov", @"SET session_replication_role = replica;
            " + Comprobantes + @"
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Cliente Siete', 1, 0, 0), (8, 1, 'Cliente Ocho', 1, 0, 0);
            INSERT INTO movnocontables (numint, compro, fecha, ctacte, respon, deposi) VALUES (1, 'PED', '2026-01-05', 7, 0, 1), (2, 'PED', '2026-01-06', 8, 0, 1);
            INSERT INTO detmovnoconart (numint, numero, codart, cantid, preuni, iva, ctrcom, cencos) VALUES
                (1, 1, 'A1', 3, 100, 0, 0, 0), (2, 1, 'A2', 2, 250, 0, 0, 0), (3, 2, 'A1', 1, 100, 0, 0, 0);");

        var filas = await db.V_Estadismov_1.AsNoTracking().OrderBy(v => v.Codart).ThenBy(v => v.Numcta).ToListAsync();

        Assert.Equal([("A1", 7, 300d), ("A1", 8, 100d), ("A2", 7, 500d)], filas.Select(f => (f.Codart, f.Numcta ?? 0, f.Neto ?? 0)));
    }
}
