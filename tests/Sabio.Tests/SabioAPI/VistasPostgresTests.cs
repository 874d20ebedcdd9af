/*
 * Each test makes a fresh PostgreSQL database with the schema tool's tables and the view library,
 * inserts only the rows one view needs, and reads that view through the EF model or through the
 * service method that queries it. BaseConVistasAsync owns the setup and returns a context on the
 * new database, which the test disposes. Every seed runs under the replica session role, so
 * foreign-key checks do not demand code tables the view never reads. The cases pin how the views
 * apply a voucher type's sign, whether a type moves stock, and counts of dates relative to now.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Las vistas de la biblioteca (recursos migracion-postgres/) sobre una base de PostgreSQL armada por la
/// herramienta de esquema: las pantallas las leen con los nombres del modelo.
/// </summary>
[Collection("Pools de Npgsql")]
public class VistasPostgresTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// Drops and recreates the database, plans and applies the schema, and requires an empty result
    /// from the view library. The context it returns maps through SabioModelCustomizer.
    /// </summary>
    private static async Task<Contexto> BaseConVistasAsync(string nombre)
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // FORCE ends any connection still open on the old database.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre))
        {
            await cn.OpenAsync();
            var cambios = await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default);
            await PuestaAlDiaPostgres.AplicarAsync(cn, cambios, default);
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
        }
        return new Contexto(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + nombre)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    [Fact]
    public async Task La_consulta_de_comprobantes_lee_la_cabecera_con_el_signo_de_su_tipo()
    {
        await using var db = await BaseConVistasAsync("sabio_test_vistas_comprobantes");
        // Sin las claves foráneas: las tablas de códigos que piden no hacen a la vista.
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                VALUES ('FAA', 'Factura A', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0), ('NCA', 'Nota de crédito A', '-', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0);
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Cliente Siete', 1, 0, 0);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit) VALUES
                (1, 0, '2026-01-05', 'FAA', '0001-00000001', 7, 0, 100, 0, 0), (2, 0, '2026-01-06', 'NCA', '0001-00000001', 7, 0, 30, 0, 0);");

        // Both rows are expected to carry account 7's name from CUENTAS and MOVCONTABLES as their
        // source table.
        var filas = await db.V_Comprobantes_Base.AsNoTracking().OrderBy(v => v.Asient).ToListAsync();
        // The service is built with null dependencies and only BuscarTotalesDashboard is called,
        // with the context and the view passed in. FAA adds 100 and NCA, with sign '-', takes away
        // 30, so the total is 70.
        var (cantidad, totales) = await new ConsultaComprobantesService(null!, null!, null!, null!, null!, null!)
            .BuscarTotalesDashboard(db, db.V_Comprobantes_Base);

        Assert.Equal(["Cliente Siete", "Cliente Siete"], filas.Select(f => f.Nomcta));
        Assert.All(filas, f => Assert.Equal("MOVCONTABLES", f.Tabla));
        Assert.Equal(2, cantidad);
        Assert.Equal(70m, totales.MontoTotal);
    }

    [Fact]
    public async Task El_catalogo_trae_rubro_marca_una_fila_por_articulo_con_sus_barras_y_el_stock_de_sus_depositos()
    {
        await using var db = await BaseConVistasAsync("sabio_test_vistas_catalogo");
        // A1 has model 6 of brand 5, two bar codes and stock in two depots; B2 has no model, no
        // bar codes and no stock.
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO rubros_art (numero, nombre) VALUES (3, 'Bebidas');
            INSERT INTO subrubros_art (numero, nombre, rubro) VALUES (4, 'Gaseosas', 3);
            INSERT INTO marca (numero, nombre) VALUES (5, 'Burbuja');
            INSERT INTO modelo (numero, nombre, marca) VALUES (6, 'Lata', 5);
            INSERT INTO articulos (codigo, descri, subrub, tipmov, modelo, iva) VALUES ('A1', 'Gaseosa lata', 4, 0, 6, 21), ('B2', 'Agua', 4, 0, NULL, 21);
            INSERT INTO modelobarras (id, codart, tipo, barras, habilitado) VALUES (1, 'A1', 1, '779001', 'S'), (2, 'A1', 1, '779002', 'S');
            INSERT INTO stock (codart, numdep, cant) VALUES ('A1', 1, 10), ('A1', 2, 5);");

        var filas = await db.V_Catalogo.AsNoTracking().OrderBy(v => v.Codart).ToListAsync();

        // Una fila por artículo (el catálogo y la búsqueda pública la leen así) y ESTADO 'TRUE', el que la búsqueda por código deja.
        Assert.Equal([("A1", "779001 779002", "A1 779001 779002"), ("B2", "", "B2")], filas.Select(f => (f.Codart, f.barras, f.barrasPropietario)));
        Assert.All(filas, f => Assert.Equal(("Bebidas", 3, "TRUE"), (f.Nomrub, (int)f.Rubro, f.Estado)));
        // B2 has no model, so it has no brand name.
        Assert.Equal(["Burbuja", null], filas.Select(f => f.Nommar));
        // A1's stock is 10 + 5 = 15 across both depots.
        Assert.Equal(15m, filas[0].Stkcalc);
    }

    [Fact]
    public async Task El_saldo_de_la_cuenta_resta_los_comprobantes_de_signo_menos()
    {
        await using var db = await BaseConVistasAsync("sabio_test_vistas_saldo");
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                VALUES ('FAA', 'Factura A', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0), ('NCA', 'Nota de crédito A', '-', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit) VALUES
                (1, 0, '2026-01-05', 'FAA', '1', 7, 0, 100, 0, 0), (2, 0, '2026-01-06', 'NCA', '2', 7, 0, 30, 0, 0), (3, 0, '2026-01-06', 'FAA', '3', 8, 0, 5, 0, 0);");

        // Account 7 holds FAA 100 and NCA 30 with sign '-', so 100 - 30 = 70; the 5 on account 8
        // must not count.
        var saldo = await new CuentasCorrientesService(new CacheService(new MemoryCache(new MemoryCacheOptions()))).ObtenerSaldoAsync(db, 7);

        Assert.Equal(70m, saldo);
    }

    [Fact]
    public async Task La_marca_de_presupuesto_del_movimiento_es_la_de_su_asiento_no_la_de_su_tipo()
    {
        await using var db = await BaseConVistasAsync("sabio_test_vistas_presup");
        // The FAA type is marked as a budget, yet asiento 1 has PRESUP 0 and asiento 2 has 1, so
        // the expected marks follow the asiento.
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk, presup)
                VALUES ('FAA', 'Factura A', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0, 1);
            INSERT INTO asientos (numero, asidep, fecha, concep, presup) VALUES (1, 1, '2026-01-05', 'Real', 0), (2, 1, '2026-01-06', 'Presupuesto', 1);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit) VALUES
                (1, 0, '2026-01-05', 'FAA', '1', 7, 0, 100, 0, 0), (2, 0, '2026-01-06', 'FAA', '2', 7, 0, 30, 0, 0);");

        var marcas = await db.V_Movcontables_1.AsNoTracking().OrderBy(v => v.Asient).Select(v => v.Presup).ToListAsync();

        Assert.Equal([0, 1], marcas);
    }

    [Fact]
    public async Task El_stock_por_deposito_suma_las_entradas_y_resta_las_salidas_de_los_tipos_que_mueven_stock()
    {
        await using var db = await BaseConVistasAsync("sabio_test_vistas_mov_art");
        // RCP adds stock (sign '+', moves stock), RVT takes it away (sign '-', moves stock), and
        // PED has AFESTK 0, so its 100 units are ignored: 10 - 4 = 6 in depot 1.
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk) VALUES
                ('RCP', 'Remito de compra', '+', 1, 0, 0, 0, 0, 0, 0, 0, 0, '+', 1), ('RVT', 'Remito de venta', '+', 1, 0, 0, 0, 0, 0, 0, 0, 0, '-', 1),
                ('PED', 'Pedido', '+', 1, 0, 0, 0, 0, 0, 0, 0, 0, '-', 0);
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO movnocontables (numint, compro, fecha, ctacte, respon, deposi) VALUES (1, 'RCP', '2026-01-05', 7, 0, 1), (2, 'RVT', '2026-01-06', 7, 0, 1), (3, 'PED', '2026-01-06', 7, 0, 1);
            INSERT INTO detmovnoconart (numint, numero, codart, cantid, ctrcom, cencos) VALUES (1, 1, 'A1', 10, 0, 0), (2, 2, 'A1', 4, 0, 0), (3, 3, 'A1', 100, 0, 0);");

        // Null dependencies; the stock method receives the context as an argument.
        var stock = await new ArticulosService(null!, null!, null!, null!, null!, null!, null!, null!).ObtenerStockPorDepositoAsync("A1", db);

        Assert.Equal([(1, "Central", 6m)], stock.Select(s => (s.Numdep, s.NombreDeposito, s.Cantidad)));
    }

    [Fact]
    public async Task Los_equipos_del_crm_cuentan_sus_avisos_de_7_y_30_dias()
    {
        await using var db = await BaseConVistasAsync("sabio_test_vistas_crm_equipos");
        // Events happen now, 20 days ago and 60 days ago: only the first falls within 7 days and
        // the first two within 30, giving 1 and 2. The state name comes from the expediente's
        // state 2.
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Cliente Siete', 1, 0, 0);
            INSERT INTO crm_estados_comerciales (numero, nombre) VALUES (2, 'Activo');
            INSERT INTO crm_expediente (cuenta, estado) VALUES (7, 2);
            INSERT INTO crm_equipos_events (numero, fechahora, equipo_id, cuenta, sucursal, nroser) VALUES
                (1, now(), 'EQ1', 7, 1, 3), (2, now() - interval '20 days', 'EQ1', 7, 1, 3), (3, now() - interval '60 days', 'EQ1', 7, 1, 3);");

        var equipo = Assert.Single(await db.V_Crm_Equipos.AsNoTracking().ToListAsync());

        Assert.Equal((7, "EQ1", 1L, 2L, "Activo"), (equipo.Numint, equipo.Id_Equipo, equipo.Cant7, equipo.Cant30, equipo.Estado_Comercial));
    }

    [Fact]
    public async Task Las_estadisticas_de_movimientos_dan_el_monto_con_el_signo_del_comprobante()
    {
        await using var db = await BaseConVistasAsync("sabio_test_vistas_estadismov");
        // Both lines sell A1 at 50 with 21 % tax; FAA's type has sign '+' and NCA's has '-'.
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk) VALUES
                ('FAA', 'Factura A', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '-', 1), ('NCA', 'Nota de crédito A', '-', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 1);
            INSERT INTO movnocontables (numint, compro, fecha, ctacte, respon, deposi) VALUES (1, 'FAA', '2026-01-05', 7, 0, 1), (2, 'NCA', '2026-01-06', 7, 0, 1);
            INSERT INTO detmovnoconart (numint, numero, codart, cantid, preuni, iva, ctrcom, cencos) VALUES (1, 1, 'A1', 2, 50, 21, 0, 0), (2, 2, 'A1', 1, 50, 21, 0, 0);");

        var filas = await db.V_Estadismov_1.AsNoTracking().OrderBy(v => v.Asient).ToListAsync();

        // FAA is 2 x 50 = 100 net and 100 x 1.21 = 121; NCA is 1 x 50 = 50 net and 60.5 with tax,
        // negated by its '-' sign.
        Assert.Equal([121m, -60.5m], filas.Select(f => f.Monto));
        // Neto stays positive in both rows; only the amount takes the voucher's sign.
        Assert.Equal([100d, 50d], filas.Select(f => f.Neto));
    }
}
