/*
 * Each test builds its own PostgreSQL database from the schema tool and the view library, seeds it
 * through an EF context, and reads LiquidacionesService results that come from the settlement
 * views. The seed holds one consigned sale, one consigned delivery note with one line already
 * settled, and one non-consigned sale. ArmarAsync returns the factory that the service and the
 * tests' direct reads both use. The tests pass the use-case codes LIQC and LIQN, matching the
 * USECASE rows seeded here. The last test adds a saved settlement and also reads the cut view
 * directly.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using QuataTia.DTOs.Liquidaciones;
using SabioAPI.Services;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.Liquidaciones;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Las vistas de liquidaciones de la biblioteca (V_VENTAS_CONSIGNADAS_X_MONTO, V_REMITOS_CONSIGNADOS_X_MONTO_1,
/// V_LIQUIDO_PRODUCTO, V_LIQUIDO_CONSIGNADOS_MONTO, V_CORTES_LIQUIDADOS) sobre una base de PostgreSQL armada por la
/// herramienta de esquema, leídas por LiquidacionesService.
/// </summary>
[Collection("Pools de Npgsql")]
public class VistasLiquidacionesTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// The alias is ignored; every call opens a new context on the named database, mapped through
    /// SabioModelCustomizer.
    /// </summary>
    private sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>()
            .UseNpgsql(Servidor + ";Database=" + nombre).ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    // Una venta consignada de 4 novillos a 250 (rubro 10001, tipo de producto 6), un remito consignado de 900 y otra línea
    // suya ya liquidada, y una venta de 2 medias reses a 500 (tipo de producto 1) con 8 % de comisión en su lista.
    private static async Task<Fabrica> ArmarAsync(string nombre)
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // template0 lets the database take UTF8 with C collation regardless of the server
            // default.
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre))
        {
            await cn.OpenAsync();
            // Applies the planned schema, then the view library, which must return an empty result
            // before any row is inserted.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
        }
        var fabrica = new Fabrica(nombre);
        // Fabrica ignores the alias, so an empty string is enough.
        await using var db = fabrica.CreateDbContext("");
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO usecase (codigo, formul, parame) VALUES ('LIQC', 'frmLiquiConsig', 'Negocios=1,PorIva=0'), ('LIQN', 'frmLiquiNoConsig', 'Negocios=1,PorIva=0');
            INSERT INTO rubros_art (numero, nombre, unineg) VALUES (10001, 'Hacienda', 1);
            INSERT INTO subrubros_art (numero, nombre, rubro) VALUES (101, 'Novillos', 10001);
            INSERT INTO articulos (codigo, descri, subrub, tippro, codafi, tipmov) VALUES ('NOV', 'Novillo', 101, 6, '123', 0), ('1001', 'Media res', 101, 1, '456', 0);
            INSERT INTO precios_x_listapre (lista, codart, precio, comisi, fecvig) VALUES (1, '1001', 500, 8, '2026-01-01');
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk) VALUES
                ('FAA', 'Factura A', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '-', 0), ('RVF', 'Remito consignado', '+', 6, 0, 0, 0, 0, 0, 0, 0, 0, '+', 0),
                ('NLP', 'Nota de líquido producto', '+', 2, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit) VALUES
                (1, 1, '2026-03-10', 'FAA', '0001-00000010', 7, 0, 1210, 1, 0), (2, 1, '2026-03-11', 'FAA', '0001-00000011', 7, 0, 1210, 1, 0);
            INSERT INTO detmovcontables (asient, reglon, cantid, codart, descri, preuni, descue, iva, lispre) VALUES
                (1, 1, 4, 'NOV', 'Novillo', 250, 0, 21, 0), (2, 1, 2, '1001', 'Media res', 500, 0, 21, 1);
            INSERT INTO movnocontables (numint, compro, nrocom, fecha, ctacte, respon, deposi) VALUES (11, 'RVF', '0001-00000005', '2026-03-01', 7, 1, 1);
            INSERT INTO detmovnoconart (numint, numero, orden, codart, descri, cantid, preuni, iva, ctrcom, cencos) VALUES
                (21, 11, 1, 'NOV', 'Novillo', 4, 225, 21, 0, 0), (22, 11, 2, 'NOV', 'Novillo', 1, 300, 21, 0, 0);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit) VALUES (90, 1, '2026-02-28', 'NLP', '0001-00000001', 7, 0, 0, 1, 0);
            INSERT INTO det_liquidaciones_x_monto (detrem, asient, reglon, monto, comliq) VALUES (22, 1, 1, 0, 90);");
        return fabrica;
    }

    // Sincrónico: la sesión (HttpContext) queda en el contexto de ejecución del test que lo llama.
    private static LiquidacionesService Servicio(Fabrica fabrica) => new(new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) }
    }, fabrica, null!, null!, null!, null!, null!);

    [Fact]
    public async Task La_consulta_de_consignados_trae_la_venta_y_el_remito_sin_liquidar_con_su_comision()
    {
        var servicio = Servicio(await ArmarAsync("sabio_test_v26b_consig"));

        // The sale window covers both invoices, the delivery-note window starts a month earlier so
        // remito 11 is included, and the commission is 10 %.
        var r = await servicio.ConsultarConsigAsync("LIQC", new LiquiConsigConsultaRequestDTO
            { Desde = new DateTime(2026, 3, 1), Hasta = new DateTime(2026, 3, 31), RemitosDesde = new DateTime(2026, 2, 1), Comision = 10 });

        Assert.True(r.Success, r.Error?.Detail);
        // Only asiento 1's NOV sale is expected, netting 4 x 250 = 1000; the 1001 sale, with
        // product type 1, must not show in the consigned list.
        Assert.Equal((1, "NOV", 1000m), (Assert.Single(r.Ventas).Asient, r.Ventas[0].Articulo, r.Ventas[0].Neto));
        Assert.Equal((21, 11, 900m), (Assert.Single(r.Remitos).Numint, r.Remitos[0].Nocon, r.Remitos[0].SaldoALiquidar));
        // Totals: 1000 sold, 900 delivered and not yet settled, and 10 % of 1000 = 100 commission.
        Assert.Equal((1000m, 900m, 100m), (r.Totales.Vendido, r.Totales.Remitado, r.Totales.Comision));
    }

    [Fact]
    public async Task La_consulta_de_no_consignados_toma_la_comision_de_la_lista_del_renglon()
    {
        var servicio = Servicio(await ArmarAsync("sabio_test_v26b_noconsig"));

        // No commission is passed, so the factor has to come from the line's price list.
        var r = await servicio.ConsultarNoConsigAsync("LIQN", new LiquiNoConsigConsultaRequestDTO
            { Desde = new DateTime(2026, 3, 1), Hasta = new DateTime(2026, 3, 31) });

        Assert.True(r.Success, r.Error?.Detail);
        var venta = Assert.Single(r.Ventas);
        // Net 2 x 500 = 1000, factor 8 from list 1, commission 1000 x 8 % = 80, and 1000 - 80 =
        // 920 to settle.
        Assert.Equal(("1001", 1000m, 8m, 80m, 920m, 1), (venta.Codart, venta.Neto, venta.Factor, venta.Comision, venta.Liquida, venta.Lista));
    }

    [Fact]
    public async Task Una_liquidacion_de_consignados_grabada_se_consulta_con_su_remito_su_comision_y_sus_cortes()
    {
        var fabrica = await ArmarAsync("sabio_test_v26b_grabada");
        await using (var db = fabrica.CreateDbContext(""))
            db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
                INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit, feccbu, feccan) VALUES
                    (95, 1, '2026-03-31', 'NLP', '0001-00000002', 7, 0, 1089, 1, 0, '2026-03-10', '2026-03-10');
                INSERT INTO detmovcontables (asient, reglon, cantid, codart, descri, preuni, descue, iva) VALUES (95, 1, 1, 'RENDICION', 'Rendición', 1000, 10, 21);
                INSERT INTO det_liquidaciones_x_monto (detrem, asient, reglon, monto, comliq) VALUES (21, 1, 1, 1000, 95);");

        // Only EnLiquidacion is given, so the saved settlement 95 supplies the rest instead of a
        // date window.
        var r = await Servicio(fabrica).ConsultarConsigAsync("LIQC", new LiquiConsigConsultaRequestDTO { EnLiquidacion = 95 });

        Assert.True(r.Success, r.Error?.Detail);
        var venta = Assert.Single(r.Ventas);
        // Asiento 1's sale comes back with 1000 to settle, 4 units and the number of remito 11.
        Assert.Equal((1, 1000m, 4m, "0001-00000005"), (venta.Asient, venta.ALiquidar, venta.Cantidad, venta.NroRemito));
        // The query start and the commission are expected to come from settlement 95: its date
        // columns and the 10 discount on its only line.
        Assert.Equal(((DateTime?)new DateTime(2026, 3, 10), (decimal?)10m), (r.ConsultaDesde, r.ConsultaComision));
        Assert.Equal(21, Assert.Single(r.Remitos).Numint);
        // A second context is opened because the first one was disposed at the end of its using
        // block.
        await using var leer = fabrica.CreateDbContext("");
        var corte = Assert.Single(await leer.V_Cortes_Liquidados.AsNoTracking().Where(c => c.Liqpro == 95).ToListAsync());
        // The cut carries NOV's codafi 123, 4 whole units and 250, the unit price of the sale
        // line.
        Assert.Equal(("123", 4, 250d), (corte.Codafi, corte.Can_Entera, corte.Neto_Entero));
    }
}
