/*
 * One end-to-end test. The database is built by the schema tool, and its pending documents are
 * computed by the real CobrosPagosService through CrmFacturacion. Seed data: account 7 has
 * invoices of 1210 and 605 that are overdue, an invoice of 300 due in ten days, and a receipt of
 * 200. The overdue list must name the first two with their full amounts. The total must be 1210 +
 * 605 + 300 − 200 = 1915. The collection attribute makes xUnit run this class serially with every
 * other class in the same collection.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// El saldo que lee el agente de cobranzas (CrmCobrosService.SaldoAsync), en una base armada por la herramienta de
/// esquema: nombra cada factura vencida de la cuenta, con lo que le queda, por los pendientes de CrmFacturacion.
/// </summary>
[Collection("Pools de Npgsql")]
public class CrmCobrosVencidosTests
{
    private const string Cadena = "Host=127.0.0.1;Username=postgres;Password=postgres;Database=sabio_test_cobra_vencidos";

    /// <summary>
    /// The model customizer is replaced with SabioModelCustomizer, so contexts see the model as the
    /// service does in production rather than the plain EF default.
    /// </summary>
    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    [Fact]
    public async Task El_saldo_del_agente_nombra_cada_factura_vencida()
    {
        // Swapping the database name reaches the maintenance database, where the test database can
        // be dropped and recreated.
        await using (var con = new NpgsqlConnection(Cadena.Replace("sabio_test_cobra_vencidos", "postgres")))
        {
            await con.OpenAsync();
            await new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_cobra_vencidos WITH (FORCE)", con).ExecuteNonQueryAsync();
            // PostgreSQL only accepts an encoding and collation different from the default
            // template when copying from template0. C collation makes text compare and sort byte
            // by byte.
            await new NpgsqlCommand("CREATE DATABASE sabio_test_cobra_vencidos TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Cadena))
        {
            await cn.OpenAsync();
            // The plan compares the empty database with the schema from EsquemaPostgres.Armar;
            // applying it creates every table.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            // The test requires the library step to return an empty list.
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
            // Dos facturas vencidas de la cuenta 7 y una que vence en diez días.
            await new NpgsqlCommand(@"SET session_replication_role = replica;
                INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                    VALUES ('FAC', 'Factura', '+', 1, 1, 0, 0, 1, 0, 1, 0, 0, '+', 0), ('REC', 'Recibo', '-', 4, 1, 0, 0, 1, 0, 1, 0, 0, '+', 0);
                INSERT INTO monedas (numero, nombre) VALUES (1, 'Pesos');
                INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Almacén Sur', 1, 1, 0);
                INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit, tasa, fecven) VALUES
                    (1, 1, CURRENT_DATE - 40, 'FAC', '0001-00000001', 7, 2, 1210, 1, 7, 1, CURRENT_DATE - 10),
                    (2, 1, CURRENT_DATE - 20, 'FAC', '0001-00000002', 7, 2, 605, 1, 7, 1, CURRENT_DATE - 5),
                    (3, 1, CURRENT_DATE - 1, 'FAC', '0001-00000003', 7, 2, 300, 1, 7, 1, CURRENT_DATE + 10),
                    (4, 1, CURRENT_DATE - 1, 'REC', '0001-00000001', 7, 2, 200, 1, 7, 1, CURRENT_DATE - 1);", cn).ExecuteNonQueryAsync();
        }
        var alias = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")], "test")) }
        };
        // The only configuration call this path makes returns an empty ComprobanteConfigDTO.
        var cobrosPagos = new CobrosPagosService(alias, new Fabrica(),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["GetConfigComprobanteContableAsync"] = _ => Task.FromResult(new ComprobanteConfigDTO()) }),
            null!, null!, null!);
        // CrmFacturacion gets the real CobrosPagosService, so the pending documents come from the
        // seeded movements.
        var servicio = new CrmCobrosService(new Fabrica(), new MercadoPagoConexiones(new Fabrica(), null!, null!, null!), null!, null!, null!, null!, null!,
            null!, null!, null!, new CrmFacturacion(new Fabrica(), null!, cobrosPagos, null!, alias), null!, null!, null!, null!, null!, null!);

        var saldo = await servicio.SaldoAsync("demo", 7);

        // Only the two invoices already past their due date appear, in that order, each with its
        // whole amount still owed.
        Assert.Equal([("FAC 0001-00000001", 1210m), ("FAC 0001-00000002", 605m)], saldo.Vencidos.Select(v => (v.Comprobante, v.Saldo)));
        // El total, de los mismos pendientes (vencidos y por vencer, menos el recibo a cuenta), no de CUENTAS.SALDO.
        Assert.Equal(1915m, saldo.Total);
    }
}
